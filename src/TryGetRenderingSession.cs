using Eltador.Cad.RenderingSync;

namespace Eltador.ViewModels
{
    /// <summary>
    /// A function which provides the current <see cref="ICadRenderingSession"/>.
    /// </summary>
    /// <returns>
    /// The current <see cref="ICadRenderingSession"/> if it is available, otherwise <c>null</c>.
    /// </returns>
    public delegate ICadRenderingSession? TryGetRenderingSession();
}
