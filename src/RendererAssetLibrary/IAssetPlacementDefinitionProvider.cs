using System.Threading;
using System.Threading.Tasks;
using Eltador.Renderer;

namespace Eltador.ViewModels.RendererAssetLibrary;

/// <summary>
/// Name and outline of the asset shown by a renderer instance.
/// </summary>
public interface IAssetPlacementDefinitionProvider
{
    Task<AssetPlacementDefinition> GetAssetDefinitionAsync(RendererInstanceId instanceId, CancellationToken cancellationToken = default);
}
