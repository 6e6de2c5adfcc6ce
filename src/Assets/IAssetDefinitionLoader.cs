/*
 * Loads one asset definition by id, optionally at a chosen revision, with cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Eltador.ViewModels.Assets;

public interface IAssetDefinitionLoader
{
    Task<AssetDefinition> GetDefinitionAsync(Guid assetId, int targetRevision = -1, CancellationToken cancellationToken = default);
}
