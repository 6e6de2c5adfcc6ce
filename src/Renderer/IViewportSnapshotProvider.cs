/*
 * Captures the current viewport as a ViewportSnapshot through a synchronous call.
 */
using Eltador.Cad.RenderingSync;

namespace Eltador.ViewModels.Renderer
{
    public interface IViewportSnapshotProvider
    {
        ViewportSnapshot CaptureCurrentViewport();
    }
}
