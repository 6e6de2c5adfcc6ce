// Replacement for the maker's library Eltador.Localization: the English string resources "Vectorworks".
using System.Resources;

namespace Eltador.Localization;

public static class Vectorworks
{
    /// <summary>
    /// Ignores culture; ResourceManager proper searches per-culture satellite resources.
    /// </summary>
    public static ResourceManager ResourceManager { get; } = new StringResourceManager(typeof(Vectorworks));

    public static string InvalidViewName_DuplicateObjectNameError_Body => "Another Vectorworks object already has this name. Please choose a different name.";
    public static string FirstSteps_AddToWorkspace_Title => "Add Eltador to your workspace";
    public static string FirstSteps_AddToWorkspace_Body => "Add the Eltador tools to your Vectorworks workspace to start, stop and control the renderer.";
}
