/*
 * Declares how Cosmos asset packages are queried and cached locally. Most lookups come in a batch
 * form that takes either plain package Guids or PackageIdentifier values, plus a single-package
 * form pinned to a uint revision number. Results are split into full definitions, static data,
 * metadata Package records, attribute strings and tag ids. Packages can be downloaded into the
 * cache under CacheDirectoryPath and then loaded by id asynchronously, synchronously or through a
 * Try form.
 */
using Content.V1Beta2;
using Eltador.FileFormats.AssetFormat.Serialization;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;

namespace Eltador.ViewModels.Assets.Cosmos;

public interface ICosmosAssetDataProvider
{
    string CacheDirectoryPath { get; }

    #region Mixed operations

    Task<IEnumerable<AssetDefinition>> GetAssetDefinitionsAsync(IEnumerable<Guid> packageIds,
        CancellationToken cancellationToken = default);

    Task<IEnumerable<AssetDefinition>> GetAssetDefinitionsAsync(IEnumerable<PackageIdentifier> packageIds,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Single-package reads name an exact revision, and the uint type leaves no room for a negative
    /// sentinel such as the -1 default that IAssetDefinitionLoader uses.
    /// </summary>
    Task<AssetDefinition> GetAssetDefinitionAsync(Guid packageId, uint revisionNumber,
        CancellationToken cancellationToken = default);

    Task<IAssetStaticData> GetAssetStaticDataAsync(IEnumerable<Guid> packageIds,
        CancellationToken cancellationToken = default);

    Task<IAssetStaticData> GetAssetStaticDataAsync(IEnumerable<PackageIdentifier> packageIds,
        CancellationToken cancellationToken = default);

    Task<IAssetStaticData> GetAssetStaticDataAsync(Guid packageId, uint revisionNumber,
        CancellationToken cancellationToken = default);

    #endregion

    #region Metadata only

    Task<IEnumerable<Package>> GetAssetMetadataAsync(IEnumerable<PackageIdentifier> packageIds,
        CancellationToken cancellationToken = default);

    Task<IEnumerable<Package>> GetAssetMetadataAsync(IEnumerable<Guid> packageIds,
        CancellationToken cancellationToken = default);

    Task<Package> GetAssetMetadataAsync(Guid packageId, uint revisionNumber,
        CancellationToken cancellationToken = default);

    Task<IEnumerable<string>> GetAssetAttributesAsync(Guid packageId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The result is keyed by package id, so an id that appears twice in the input can produce at
    /// most one entry.
    /// </summary>
    Task<ImmutableDictionary<Guid, IEnumerable<string>>> GetAssetAttributesAsync(IEnumerable<Guid> packageIds,
        CancellationToken cancellationToken = default);

    #endregion

    #region Cache Management

    Task<CosmosAssetDownloadResult> DownloadAssetsToCacheAsync(IEnumerable<Guid> packageIds,
        CancellationToken cancellationToken = default);

    string GetAssetPackageCachePath(Guid packageId);

    Task<AssetPackage> LoadAssetPackageAsync(Guid packageId, CancellationToken cancellationToken = default);

    Task<AssetPackage> LoadAssetFromCacheAsync(Guid packageId, CancellationToken cancellationToken = default);

    AssetPackage LoadAssetFromCache(Guid packageId);

    /// <summary>
    /// assetPackage is declared nullable, so read it only when the method returns true.
    /// </summary>
    bool TryLoadAssetFromCache(Guid packageId, out AssetPackage? assetPackage);

    #endregion

    Task<ImmutableDictionary<Guid, ImmutableArray<uint>>> GetTagIdsAsync(IEnumerable<Guid> packageIds,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// This call is synchronous and returns void, so callers get no result to await or inspect.
    /// </summary>
    void RefreshCachedAssets(IEnumerable<Guid> packageIds);
}
