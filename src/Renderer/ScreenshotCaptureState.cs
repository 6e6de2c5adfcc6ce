/*
 * A capture state fixed to CaptureStates.CaptureScreenshot that passes its API capture state and
 * shutdown manager straight to BaseCaptureState.
 */
using Eltador.Feedback;
using Eltador.RendererApi;
using Eltador.Versioning;

namespace Eltador.ViewModels.Renderer
{
	public class ScreenshotCaptureState : BaseCaptureState
    {              
        public ScreenshotCaptureState(IApiCaptureState apiCaptureState, IShutdownManager shutdownManager)
            : base(apiCaptureState, shutdownManager, CaptureStates.CaptureScreenshot)
        {
        }                  
    }
}
