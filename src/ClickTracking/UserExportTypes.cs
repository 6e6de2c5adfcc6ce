namespace Eltador.ViewModels.ClickTracking;

/// <summary>
///     Hooks for Exports
/// </summary>
public enum UserExportTypes
{
    /// <summary>
    /// Export kinds recorded for usage tracking.
    /// </summary>
    SingleRendering,
    BatchRendering,
    PanoramaBatchRendering,
    Panorama,
    Video,
    ExeStandalone,
    WebStandalone
}
