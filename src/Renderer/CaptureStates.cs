/*
 * Capture activities the renderer can be busy with, including none.
 */
namespace Eltador.ViewModels.Renderer;

public enum CaptureStates
{
    NotCapturing,
    CaptureScreenshot,
    BatchRendering,
    CaptureVideo,
    PreviewVideo,
    CapturePanorama,
    ExportStandalone,
    ExportVrayScene
}
