using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Eltador.Cad.Assets;

namespace Eltador.ViewModels.PaperModel;

/// <summary>
/// Provider for getting asset metadata for PM.
/// </summary>
public interface IPaperModelMetadataProvider
{
    /// <summary>
    /// Returns metadata for the given asset variants from one source.
    /// </summary>
    Task<IEnumerable<PaperModelAssetMetadata>> GetAssetMetadataAsync(AssetSourceType sourceType, IEnumerable<Guid> variantIds, CancellationToken cancellationToken = default);
}
