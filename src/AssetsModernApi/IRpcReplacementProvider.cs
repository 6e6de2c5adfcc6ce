using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Eltador.ViewModels.AssetsModernApi;

/// <summary>
/// Fetches and caches RPC replacement models for assets.
/// </summary>
public interface IRpcReplacementProvider
{
    /// <summary>
    /// Downloads all RPC replacement models and their textures to the local cache for the given assets. It returns a tuple of two arrays with the results.
    /// One array contains the ids of reps that can be replaced with the given list of assets with none, one, or multiple reps. The other array contains a list of ids of assets whose reps couldn't be fetched.
    /// </summary>
    /// <param name="assets">The list of asset ids for which to download the replacements.</param>
    /// <param name="cancellationToken">The token to cancel the operation with.</param>
    /// <returns>A tuple of two arrays with the results.</returns>
    Task<(Guid[], Guid[])> DownloadRpcReplacementsToCacheAsync(IEnumerable<Guid> assets,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the path to the cached rpc model or a null value.
    /// If it is not present at all in the local cache (or none were downloaded at all) it returns null.
    /// </summary>
    /// <param name="asset">The asset identifier.</param>
    /// <returns>Path to the cached rpc model or a null value.</returns>
    string? GetPathToCachedAssetModel(Guid asset);
}
