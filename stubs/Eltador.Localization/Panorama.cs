// Replacement for the maker's library Eltador.Localization: the English string resources "Panorama".
using System.Resources;

namespace Eltador.Localization;

public static class Panorama
{
    public static ResourceManager ResourceManager { get; } = new StringResourceManager(typeof(Panorama));

    public static string AgeCategory_Last7Days => "Last 7 days";
    public static string AgeCategory_Today => "Today";
    public static string AgeCategory_Yesterday => "Yesterday";
}
