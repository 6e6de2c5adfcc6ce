/*
 * Lists renderer navigation methods; Walk shares Teleport's value, so the two compare equal.
 */
namespace Eltador.ViewModels.Renderer
{
    public enum RendererNavigationMethod
    {
        Teleport,
        Walk = Teleport,
        Lookaround
    }
}
