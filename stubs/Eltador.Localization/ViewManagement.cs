// Replacement for the maker's library Eltador.Localization: the English string resources "ViewManagement".
using System.Resources;

namespace Eltador.Localization;

public static class ViewManagement
{
    /// <summary>
    /// Lookups read this class's English properties by name, trying '_' for '.', and ignore any
    /// culture passed; ResourceManager proper searches satellite resources per culture.
    /// </summary>
    public static ResourceManager ResourceManager { get; } = new StringResourceManager(typeof(ViewManagement));

    public static string CadViews_Tooltip_Body => "{0} of the current document";
    public static string CameraChangesSaveError_Title => "The camera changes could not be saved.";
    public static string CameraProjectionSaveError_Title => "The camera projection could not be saved.";
    public static string EditingView_DuplicateViews_Error_Body => "More than one view has this name.";
    public static string EditingView_Error_Title => "The view cannot be edited";
    public static string EditingView_ViewNotFound_Body => "The view '{0}' could not be found.";
    public static string NameChangesSaveError_Title => "The name could not be saved.";
    public static string ProjectionModeError_ActiveViewSync_Error_Body => "The view uses the {0} projection, which {1} cannot synchronize while the active view uses the {2} projection.";
    public static string ProjectionModeError_ProjectionModeMismatch => "The view uses the {0} projection, but the visual preset uses the {1} projection.";
    public static string ProjectionModeError_Title => "Projection mode conflict";
    public static string ProjectionModeNames_Orthographic => "Orthographic";
    public static string ProjectionModeNames_Perspective => "Perspective";
    public static string ProjectionModeNames_TwoPoint => "Two-point perspective";
    public static string SunPositionChangesSaveError_Title => "The sun position changes could not be saved.";
}
