// Replacement for the maker's library Eltador.Localization: the English string resources "Commands".
using System.Resources;

namespace Eltador.Localization;

public static class Commands
{
    public static ResourceManager ResourceManager { get; } = new StringResourceManager(typeof(Commands));

    public static string StandaloneExport_Error_Title => "Standalone export failed";
    public static string VraySceneExport_Progress_LoadingSceneData_Title => "Loading scene data...";
}
