// Replacement for the maker's library Eltador.Localization: the English string resources "Revit".
using System.Resources;

namespace Eltador.Localization;

public static class Revit
{
    /// <summary>
    /// Ignores culture; ResourceManager proper searches per-culture satellite resources.
    /// </summary>
    public static ResourceManager ResourceManager { get; } = new StringResourceManager(typeof(Revit));

    public static string Collaboration_LegacyDataDetected_Body => "Issues saved by an older version were found in this document and were merged with the current issues.";
    public static string FirstSteps_AddToWorkspace_Title => "Add Eltador to your workspace";
    public static string FirstSteps_AddToWorkspace_Body => "Open the Eltador tab in the Revit ribbon to start, stop and control the renderer.";
}
