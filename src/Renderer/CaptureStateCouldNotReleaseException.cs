/*
 * Exception whose message is the releasable-state text passed in.
 */
namespace Eltador.ViewModels.Renderer {
    public class CaptureStateCouldNotReleaseException : Exception{
        public CaptureStateCouldNotReleaseException(string releasableState) : base (releasableState){
        }
    }
}
