/*
 * Capture state bound to CapturePanorama that adds an IsStereo flag, raising change notification
 * when it is set.
 */
namespace Eltador.ViewModels.Renderer;

public class PanoramaCaptureState : BaseCaptureState
{
    private bool _isStereo;

    public PanoramaCaptureState(IApiCaptureState apiCaptureState, IShutdownManager shutdownManager)
        : base(apiCaptureState, shutdownManager, CaptureStates.CapturePanorama)
    {
    }

    public bool IsStereo
    {
        get => _isStereo;
        set => SetProperty(ref _isStereo, value);
    }
}
