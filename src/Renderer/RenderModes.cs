/*
 * Lists render styles with fixed integer values, NONE being zero and the others one through five.
 */
namespace Eltador.ViewModels.Renderer
{
    public enum RenderModes
    {
        NONE                = 0,
        WHITE               = 1,
        POLYSTYROL          = 2,
        LIGHT_VIEW          = 3,
        SKETCH              = 4,
        WATERCOLOR          = 5
    }
}
