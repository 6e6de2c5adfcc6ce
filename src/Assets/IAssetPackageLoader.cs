/*
 * Synchronously loads the packages for a collection of asset ids into one AssetLoadingResult, with
 * cancellation.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Eltador.ViewModels.Assets;

public interface IAssetPackageLoader
{
    AssetLoadingResult LoadPackages(ICollection<Guid> assetIds, CancellationToken cancellationToken = default);
}
