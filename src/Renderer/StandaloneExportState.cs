
namespace Eltador.ViewModels.Renderer;

/// <summary>
/// Capture state for the standalone export.
/// </summary>
public class StandaloneExportState : BaseCaptureState
{
    public StandaloneExportState(IApiCaptureState apiCaptureState, IShutdownManager shutdownManager)
        : base(apiCaptureState, shutdownManager, CaptureStates.ExportStandalone)
    {
    }
}
