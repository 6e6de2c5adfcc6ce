/*
 * Event data carrying the camera parameters reported with a change.
 */
using Eltador.RendererApi;

namespace Eltador.ViewModels.Renderer;

public class CameraParamsChangedEventArgs : EventArgs {
    public EltadorAPI.CameraParams CameraParams { get; }

    public CameraParamsChangedEventArgs(EltadorAPI.CameraParams cameraParams) {
        CameraParams = cameraParams;
    }
}
