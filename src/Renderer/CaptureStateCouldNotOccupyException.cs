/*
 * Exception whose message is the occupying-state text passed in.
 */
namespace Eltador.ViewModels.Renderer {
    public class CaptureStateCouldNotOccupyException : Exception{
        public CaptureStateCouldNotOccupyException(string occupyingState) : base(occupyingState){
        }
    }
}
