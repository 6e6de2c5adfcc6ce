using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO;
using Eltador.Cad.Assets;
using Eltador.FileFormats.AssetFormat;
using Eltador.FileFormats.AssetFormat.Serialization;
using Eltador.FileSystem;
using Eltador.ViewModels.Assets;
using Eltador.ViewModels.Assets.Cosmos;
using Eltador.ViewModels.Renderer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Eltador.ViewModels.AssetsModernApi;

/// <summary>
/// Provides facilities to obtain information about assets and asset deployments.
/// </summary>
public sealed class AssetRendererDataProvider : IAssetRendererDefinitionProvider, IAssetRendererDataProvider
{
    public string CacheDirectory { get; }

    /// <summary>
    /// Keyed by asset id and source. A failed load is stored as null and is not retried until line
    /// 47 clears the cache on a library source change.
    /// </summary>
    private readonly ConcurrentDictionary<(Guid AssetId, AssetSourceType Source), Asset> _cache = new();
    /// <summary>
    /// Maps variant ids to asset ids. It is filled by FindAssetId scans and by successful
    /// downloads.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Guid> _assetLookupCache = new();
    /// <summary>
    /// Count of 1, so only one DownloadAssetsToCacheAsync runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1, 1);
    private readonly ICosmosAssetDataProvider _cosmosAssetDataProvider;
    private readonly ILogger _logger;
    private readonly IFileSystemProvider _fileSystemProvider;
    private readonly Lazy<IAssetFileProvider> _localAssetFileProvider;

    /// <summary>
    /// Initializes a new instance of the <see cref="AssetRendererDataProvider"/> class.
    /// </summary>
    public AssetRendererDataProvider(IFileSystemProvider fileSystemProvider, IAssetLibrarySourceState assetLibrarySourceState,
        IAssetComponentResolver assetComponentResolver, ICosmosAssetDataProvider cosmosAssetDataProvider, IApplicationDirectories applicationDirectories, ILogger logger)
    {
        _fileSystemProvider = fileSystemProvider;
        // Resolved on first use, so the local file provider is only requested when a
        // CustomStandalone path is looked up.
        _localAssetFileProvider = new Lazy<IAssetFileProvider>(() => assetComponentResolver.ResolveAssetFileProvider(AssetSourceType.CustomStandalone));
        assetLibrarySourceState.LibrarySourceConfigurationChanged += (_, _) => _cache.Clear();
        _cosmosAssetDataProvider = cosmosAssetDataProvider;
        _logger = logger;
        CacheDirectory = _cosmosAssetDataProvider.CacheDirectoryPath;
    }

    /// <inheritdoc />
    public Guid? FindAssetId(AssetModelKey modelKey)
    {
        // For standalone assets the variant id doubles as the asset id, so no scan is needed.
        if (modelKey.Source == AssetSourceType.CustomStandalone)
            return modelKey.VariantId;
        // One scan of the cache directory at a time. Each scan writes many lookup entries.
        lock (_assetLookupCache)
        {
            if (_assetLookupCache.TryGetValue(modelKey.VariantId, out var assetId))
                return assetId;

            // We have no access to the cloud's/cosmos' mapping of an asset's guid to its variants'
            // guids from this project, so we cannot just lookup whether the requested model key
            // is associated with the asset. We have to iterate over all assets that are cached.
            if (!_fileSystemProvider.DirectoryExists(CacheDirectory))
                return null;

            // The scan stops at the first match. Directories before it are now indexed, so later
            // lookups for their variants hit the lookup cache.
            foreach (var subDirectory in _fileSystemProvider.GetDirectories(CacheDirectory))
            {
                // The plugin has always named cache directories after the asset ids -> we assume
                // that any directory that is a guid is an asset cache directory.
                if (!Guid.TryParse(Path.GetFileName(subDirectory), out var parsedAssetId))
                    continue;

                // Goes through the definition cache and may block while the package loads.
                var asset = GetAssetRendererDefinition(parsedAssetId, AssetSourceType.Cosmos);
                if (asset is null)
                {
                    // We should not get here -> Asset definition is not cached -> no asset/variant to model key association possible:
                    // Theoretically it's possible, that the glTF model files in one asset's sub-directory have associated variant-ids
                    // which are associated with another variant's definition (in another asset's sub-directory).
                    // -> Once we have a sub-directory containing the glTF model files of an asset without the asset definition file we cannot be sure anymore
                    // that a model key will not be associated.
                    // -> Still don't want to use the lookup cache but a case (asset definition for a specific model key cached but the variant id not part of the asset)
                    // is hardly possible, because the model key is generated out of the asset/variant that was cached at first.
                    // I don't like it but it's fast and, I think, acceptable. -> Can be changed by loading every glTF and associating the variant id with the containing folder.
                    foreach (var subDirectoryFile in _fileSystemProvider.EnumerateFiles(subDirectory, "*.gltf"))
                    {
                        // Only glTF files named by a guid count as variants.
                        if (!Guid.TryParse(Path.GetFileNameWithoutExtension(subDirectoryFile), out var fileVariantId))
                            continue;

                        _assetLookupCache[fileVariantId] = parsedAssetId;
                        if (fileVariantId == modelKey.VariantId)
                            return parsedAssetId;
                    }
                }
                else
                {
                    foreach (var variant in asset.Variants)
                    {
                        _assetLookupCache[variant.Id] = parsedAssetId;
                        if (variant.Id == modelKey.VariantId)
                            return parsedAssetId;
                    }
                }
            }

            // A miss is not cached, so every later call with this key rescans the directory.
            return null;
        }
    }

    /// <inheritdoc />
    public async Task<IAssetRendererDataProvider.AssetDownloadResult> DownloadAssetsToCacheAsync(
        IEnumerable<Guid> variantIds, CancellationToken cancellationToken = default)
    {
        var distinctVariantIds = variantIds.ToImmutableHashSet();

        // Acquired outside the try, so a cancelled wait never releases a slot it did not take.
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            try
            {
                await _cosmosAssetDataProvider.DownloadAssetsToCacheAsync(distinctVariantIds, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // Any error here, including cancellation, fails every requested variant with the
                // same exception instead of being thrown.
                _logger.LogException(e, $"Failed to download assets", LogLevel.Error);
                return new IAssetRendererDataProvider.AssetDownloadResult
                {
                    Succeeded = ImmutableDictionary<Guid, Guid>.Empty,
                    Failed = distinctVariantIds.ToImmutableDictionary(id => id, id => e)
                };
            }

            var succeeded = new Dictionary<Guid, Guid>();
            var failed = new Dictionary<Guid, Exception>();
            foreach (var variantId in distinctVariantIds)
            {
                try
                {
                    // A failure for one variant is recorded and the loop continues with the rest.
                    var pkg = await _cosmosAssetDataProvider.LoadAssetPackageAsync(variantId, cancellationToken);
                    _assetLookupCache[variantId] = pkg.Id;
                    succeeded[variantId] = pkg.Id;
                }
                catch (Exception e)
                {
                    failed[variantId] = e;
                }
            }

            var notFound = distinctVariantIds.Except(succeeded.Keys).Except(failed.Keys).Select(id => new KeyValuePair<Guid, Exception>(id, new KeyNotFoundException("Variant not found.")));
            return new IAssetRendererDataProvider.AssetDownloadResult
            {
                Succeeded = succeeded.ToImmutableDictionary(),
                Failed = failed.Concat(notFound).ToImmutableDictionary(),
            };
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <inheritdoc />
    public string GetPathToCachedAssetRendererData(AssetModelKey modelKey)
    {
        // Falls back to the variant id, matching the standalone layout where both ids are the
        // same.
        var assetId = FindAssetId(modelKey) ?? modelKey.VariantId;
        var path = Path.Combine(CacheDirectory, assetId.ToString(), AssetPackageSerializer.GetAssetDefinitionFilename(assetId));
        // When the definition file is missing, the variant's glTF model is returned if it exists.
        // Otherwise the missing definition path is returned, so callers must check that it exists.
        if (!_fileSystemProvider.Exists(path))
        {
            // Might be a non-cosmos asset.
            var fallback = GetPathToCachedAssetGltfModel(assetId, modelKey.VariantId);
            if (_fileSystemProvider.Exists(fallback))
                return fallback;
        }

        return path;
    }

    /// <inheritdoc />
    public string GetPathToCachedAssetGltfModel(AssetModelKey modelKey)
    {
        var assetId = FindAssetId(modelKey) ?? modelKey.VariantId;

        return GetPathToCachedAssetGltfModel(assetId, modelKey.VariantId);
    }

    /// <inheritdoc />
    public Asset? GetAssetRendererDefinition(Guid assetId, AssetSourceType source)
    {
        // Task.Run moves LoadAsync off the caller's synchronization context, so blocking on Result
        // does not wait for a continuation queued to the blocked thread. Under contention the
        // factory may run more than once.
        return _cache.GetOrAdd((assetId, source),
            key => Task.Run(() => LoadAsync(key)).Result);
    }

    /// <inheritdoc />
    public string? GetPathToCachedAssetRendererDefinition(Guid assetId, AssetSourceType source)
    {
        switch (source)
        {
            case AssetSourceType.Cosmos:
                return Path.Combine(_cosmosAssetDataProvider.GetAssetPackageCachePath(assetId), AssetPackageSerializer.GetAssetDefinitionFilename(assetId));
            case AssetSourceType.CustomStandalone:
                // A standalone path is accepted only if its file name is the definition file name,
                // compared case-insensitively.
                if (_localAssetFileProvider.Value.TryGetFilePath(assetId, out var path)
                    && string.Equals(Path.GetFileName(path), AssetPackageSerializer.GetAssetDefinitionFilename(assetId), StringComparison.InvariantCultureIgnoreCase))
                {
                    return path;
                }

                return null;
            default:
                // Sources other than these two throw. LoadAsync also reaches this for them.
                throw new NotImplementedException();
        }
    }

    private async Task<Asset?> LoadAsync((Guid AssetId, AssetSourceType Source) key)
    {
        // Any error loading a Cosmos package yields null, and GetOrAdd then caches that null.
        if (key.Source == AssetSourceType.Cosmos)
        {
            try
            {
                var assetPackage = await _cosmosAssetDataProvider.LoadAssetPackageAsync(key.AssetId);
                return assetPackage.AssetDefinition;
            }
            catch
            {
                return null;
            }
        }
        
        var path = GetPathToCachedAssetRendererDefinition(key.AssetId, key.Source);
        if (!_fileSystemProvider.Exists(path))
            return null;

        using var stream = _fileSystemProvider.OpenRead(path);
        // Customization links are created right after deserialization, before the definition is
        // cached.
        return AssetCustomizationLinker.CreateLinkCustomizations(AssetFormatSerializer.Deserialize(stream));
    }

    private string GetPathToCachedAssetGltfModel(Guid assetId, Guid variantId)
    {
        // Example: <cache>/<assetId>/<variantId>.gltf.
        return Path.Combine(CacheDirectory, assetId.ToString(), $"{variantId}.gltf");
    }
}
