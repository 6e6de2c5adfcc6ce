using Eltador.Renderer;
using Eltador.WorldExport;

namespace Eltador.ViewModels.Renderer;

/// <summary>
/// Read access to what the world updater has sent to the renderer.
/// </summary>
public interface IRendererWorldState
{
    IReadOnlyDictionary<RendererInstanceId, EntityPath> RendererIdPathLookup { get; }
}
