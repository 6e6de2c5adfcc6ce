// Replacement for the maker's library Eltador.Localization: the English string resources "Bim".
using System.Resources;

namespace Eltador.Localization;

public static class Bim
{
    public static ResourceManager ResourceManager { get; } = new StringResourceManager(typeof(Bim));

    public static string Bim_Information_EmptyListPlaceholder => "No BIM information available.";
    public static string Bim_Unsupported => "BIM information is not supported for this CAD program.";
}
