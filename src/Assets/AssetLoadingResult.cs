/*
 * Holds the ids of loaded and failed assets from one load. Both sequences are copied into arrays
 * at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace Eltador.ViewModels.Assets;


public class AssetLoadingResult(IEnumerable<Guid> loadedAssetIds, IEnumerable<Guid> failedAssetIds)
{
    public static AssetLoadingResult Empty { get; } = new ([], []);

    public IReadOnlyCollection<Guid> LoadedAssetIds { get; } = loadedAssetIds.ToArray();

    public IReadOnlyCollection<Guid> FailedAssetIds { get; } = failedAssetIds.ToArray();
}
