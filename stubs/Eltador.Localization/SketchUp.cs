// Replacement for the maker's library Eltador.Localization: the English string resources "SketchUp".
using System.Resources;

namespace Eltador.Localization;

public static class SketchUp
{
    /// <summary>
    /// Culture is ignored here; ResourceManager proper searches per-culture satellite resources.
    /// </summary>
    public static ResourceManager ResourceManager { get; } = new StringResourceManager(typeof(SketchUp));

    public static string LightEdit_Profile_Name => "IES light profiles";
    public static string FirstSteps_AddToWorkspace_Title => "Add Eltador to your workspace";
    public static string FirstSteps_AddToWorkspace_Body => "Open the Eltador toolbar in SketchUp to start, stop and control the renderer.";
    public static string FirstSteps_AddToWorkspace_Body_MacOS => "Open View > Toolbars and enable the Eltador toolbar to start, stop and control the renderer.";
    public static string FirstSteps_AddToWorkspace_Body_Windows => "Right-click the SketchUp toolbar area and enable the Eltador toolbar to start, stop and control the renderer.";
}
