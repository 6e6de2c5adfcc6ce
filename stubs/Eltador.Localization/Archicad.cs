// Replacement for the maker's library Eltador.Localization: the English string resources "Archicad".
using System.Resources;

namespace Eltador.Localization;

public static class Archicad
{
    /// <summary>
    /// Ignores culture; ResourceManager proper searches per-culture satellite resources.
    /// </summary>
    public static ResourceManager ResourceManager { get; } = new StringResourceManager(typeof(Archicad));

    public static string CreateView_GenericError_Body => "The view could not be created in Archicad.";
    public static string FirstSteps_AddToWorkspace_Title => "Add Eltador to your workspace";
    public static string FirstSteps_AddToWorkspace_Body => "Open the Eltador toolbar in Archicad to start, stop and control the renderer.";
}
