// Replacement for the maker's library Eltador.AssetDeployment (client of the asset deployment web service, not served): the render-data API.
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Eltador.AssetDeployment.Dtos.Assets;
using Eltador.AssetDeployment.Dtos.Legacy;

namespace Eltador.AssetDeployment.Clients;

public interface IAssetRenderDataApiClient
{
    Task<IReadOnlyList<AssetRenderDataResponse>> FilterAsync(FilterMetadataRequest request, CancellationToken cancellationToken = default);
}
