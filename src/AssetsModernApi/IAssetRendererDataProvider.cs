using Eltador.ViewModels.Renderer;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;

namespace Eltador.ViewModels.AssetsModernApi;

/// <summary>
/// Resolves model keys to asset ids and cached file paths, and downloads variants into the cache.
/// </summary>
public interface IAssetRendererDataProvider
{
    /// <summary>
    /// Tries to find the asset associated with the specified model key.
    /// </summary>
    /// <param name="modelKey">The key to find the asset for.</param>
    /// <returns>The id of the asset if there is any asset associated with the model key.</returns>
    Guid? FindAssetId(AssetModelKey modelKey);

    /// <summary>
    /// Gets the path to the asset renderer data associated with the specified model key.
    /// </summary>
    /// <param name="modelKey">The key whose renderer data shall be retrieved.</param>
    /// <returns>The path to the asset renderer data associated with the specified model key. </returns>
    string GetPathToCachedAssetRendererData(AssetModelKey modelKey);

    /// <summary>
    /// Gets the path to the asset glTF model associated with the specified model key.
    /// </summary>
    /// <param name="modelKey">The key whose renderer data shall be retrieved.</param>
    /// <returns>The path to the asset glTF model associated with the specified model key. </returns>
    string GetPathToCachedAssetGltfModel(AssetModelKey modelKey);

    /// <summary>
    /// Succeeded maps each variant id to its package's asset id. Failed maps each variant id to the
    /// exception that stopped it.
    /// </summary>
    public readonly struct AssetDownloadResult
    {
        public required ImmutableDictionary<Guid, Guid> Succeeded { get; init; }
        public required ImmutableDictionary<Guid, Exception> Failed { get; init; }
    }

    /// <summary>
    /// Keys of both result dictionaries are the requested variant ids.
    /// </summary>
    Task<AssetDownloadResult> DownloadAssetsToCacheAsync(IEnumerable<Guid> variantIds, CancellationToken cancellationToken = default);
}
