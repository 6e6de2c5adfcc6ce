using Autofac;
using Chaos.Cosmos.Client;
using Eltador.Accounts.Services;
using Eltador.Cad.Assets;
using Eltador.EltadorSettings.Localization;
using Eltador.FileFormats;
using Eltador.FileFormats.AssetFormat.Serialization;
using Eltador.FileFormats.AssetFormat;
using Eltador.FileSystem;
using Eltador.IO;
using Newtonsoft.Json;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Content.V1Beta2;
using Eltador.FeatureFlags;
using Eltador.ViewModels.Renderer;

namespace Eltador.ViewModels.Assets.Cosmos
{
    /// <summary>
    /// Default implementation of the <see cref="ICosmosAssetDataProvider"/> interface.
    /// </summary>
    /// <remarks>
    /// Manages the retrieval and caching of asset data from Cosmos.
    /// </remarks>
    public class CosmosAssetDataProvider : ICosmosAssetDataProvider
    {
        private const int MaxThumbnailSizeInPixels = 400; //Max Dimension size is  MaxThumbnailSizeInPixels x MaxThumbnailSizeInPixels
        private const int MaxThumbnailBytesPerPixel = 4;
        private readonly ICosmosClient _cosmosClient;
        private readonly AssetLoader _assetLoader;
        private readonly ILanguagesProvider _languagesProvider;
        private readonly IFileSystemProvider _fileSystemProvider;
        private readonly IZipArchiveExtractor _archiveExtractor;
        private readonly IChaosAccountManager _accountManager;
        private readonly ILogger _logger;
        private readonly ICosmosPackageStatusListener _packageStatusListener;
        private readonly SemaphoreSlim _packageDownloadSemaphore = new(1);
        private readonly ConcurrentDictionary<Guid, TaskCompletionSource<CosmosAssetPackageInfo>> _pendingPackageDownloads = new();
        private readonly ConcurrentDictionary<Guid, WeakReference<Task<SKBitmap>>> _previewImageCache = new();
        private readonly ConcurrentDictionary<string, Task<string>> _pendingPackageExtractions = new();
        private readonly ConcurrentDictionary<Guid, string> _packageCacheLocations = new();

        /// <summary>
        /// Initializes a new instance of the <see cref="CosmosAssetDataProvider"/> class.
        /// </summary>
        /// <param name="cosmosClient">The Cosmos Client.</param>
        /// <param name="assetLoader">The Asset Loader.</param>
        /// <param name="languagesProvider">The languages provider.</param>
        /// <param name="fileSystemProvider">The File System Provider.</param>
        /// <param name="archiveExtractor">The Archive Extractor.</param>
        /// <param name="applicationDirectories">Directory paths where the application will store data.</param>
        /// <param name="logger">Logger.</param>
        /// <param name="accountManager">The chaos account manager.</param>
        /// <param name="deletionQueue">The file system deletion queue.</param>
        public CosmosAssetDataProvider(
            ICosmosClient cosmosClient,
            AssetLoader assetLoader,
            ILanguagesProvider languagesProvider,
            IFileSystemProvider fileSystemProvider,
            IZipArchiveExtractor archiveExtractor,
            IApplicationDirectories applicationDirectories,
            ILogger logger,
            IChaosAccountManager accountManager,
            Eltador.FileSystem.IDeletionQueue deletionQueue)
        {
            _cosmosClient = cosmosClient;
            _assetLoader = assetLoader;
            _languagesProvider = languagesProvider;
            _fileSystemProvider = fileSystemProvider;
            _archiveExtractor = archiveExtractor;
            _logger = logger;
            _accountManager = accountManager;

            // The listener is created once and subscribed for the provider's lifetime; it only
            // reports events between StartListening and StopListening in
            // DownloadAssetsToCacheAsync.
            _packageStatusListener = _cosmosClient.CreatePackageStatusListener();
            _packageStatusListener.PackageStatusChanged += OnAssetPackageStatusChanged;

            // The directory name carries the process id, so each running instance gets its own
            // cache and clearing it at startup only removes what this process left from an earlier
            // run with the same id.
            CacheDirectoryPath = Path.Combine(applicationDirectories.Cache, "Cosmos", "Assets", $"PID_{Environment.ProcessId}_Data");
            try
            {
                // Any leftover directory is removed before creating it, so extraction always
                // starts from an empty cache and never mixes in files of an older package
                // revision.
                _fileSystemProvider.DeleteDirectoryIfExists(CacheDirectoryPath);
                _fileSystemProvider.CreateDirectory(CacheDirectoryPath);

                // The directory is also queued for deletion, so the per-process cache does not
                // accumulate across runs.
                deletionQueue.AddDirectoryDeletion(CacheDirectoryPath);
            }
            catch (Exception e)
            {
                _logger.LogException(e, $"Error creating Cosmos Asset Cache directory '{CacheDirectoryPath}'", LogLevel.Error);
                // Rethrown after logging: the provider cannot work without its cache directory, so
                // construction fails instead of producing an instance whose extractions would fail
                // later.
                throw;
            }
        }

        /// <inheritdoc cref="ICosmosAssetDataProvider.CacheDirectoryPath"/>
        public string CacheDirectoryPath { get; }

        /// <summary>
        /// Resolves the active language to a specific culture name, so a neutral language such as
        /// "en" becomes a region-qualified name such as "en-US" before it is sent as the locale of
        /// every package query.
        /// </summary>
        private string ActiveLanguageCountryCode => CultureInfo.CreateSpecificCulture(_languagesProvider.ActiveLanguage.Name).Name;

        #region Asset Metadata

        /// <inheritdoc cref="ICosmosAssetDataProvider.GetAssetDefinitionsAsync(IEnumerable{Guid},CancellationToken)"/>
        public async Task<IEnumerable<AssetDefinition>> GetAssetDefinitionsAsync(IEnumerable<Guid> packageIds, CancellationToken cancellationToken = default)
        {
            var assetPackages = await GetAssetMetadataAsync(packageIds, cancellationToken);
            return await GetAssetDefinitionsAsync(assetPackages, cancellationToken);
        }

        /// <inheritdoc cref="ICosmosAssetDataProvider.GetAssetDefinitionsAsync(IEnumerable{PackageIdentifier},CancellationToken)"/>
        public async Task<IEnumerable<AssetDefinition>> GetAssetDefinitionsAsync(IEnumerable<PackageIdentifier> packageIds, CancellationToken cancellationToken = default)
        {
            var assetPackages = await GetAssetMetadataAsync(packageIds, cancellationToken);
            return await GetAssetDefinitionsAsync(assetPackages, cancellationToken);
        }

        /// <inheritdoc cref="ICosmosAssetDataProvider.GetAssetDefinitionAsync(Guid,uint,CancellationToken)"/>
        public async Task<AssetDefinition> GetAssetDefinitionAsync(Guid packageId, uint revisionNumber, CancellationToken cancellationToken = default)
        {
            var assetPackage = await GetAssetMetadataAsync(packageId, revisionNumber, cancellationToken);
            return await GetAssetDefinitionAsync(assetPackage, cancellationToken);
        }

        /// <inheritdoc cref="ICosmosAssetDataProvider.GetAssetStaticDataAsync(IEnumerable{Guid},CancellationToken)"/>
        public async Task<IAssetStaticData> GetAssetStaticDataAsync(IEnumerable<Guid> packageIds, CancellationToken cancellationToken = default)
        {
            var assetPackages = await GetAssetMetadataAsync(packageIds, cancellationToken);
            return CreateAssetStaticData(assetPackages);
        }

        /// <inheritdoc cref="ICosmosAssetDataProvider.GetAssetStaticDataAsync(IEnumerable{PackageIdentifier},CancellationToken)"/>
        public async Task<IAssetStaticData> GetAssetStaticDataAsync(IEnumerable<PackageIdentifier> packageIds, CancellationToken cancellationToken = default)
        {
            var assetPackages = await GetAssetMetadataAsync(packageIds, cancellationToken);
            return CreateAssetStaticData(assetPackages);
        }

        /// <inheritdoc cref="ICosmosAssetDataProvider.GetAssetStaticDataAsync(Guid,uint,CancellationToken)"/>
        public async Task<IAssetStaticData> GetAssetStaticDataAsync(Guid packageId, uint revisionNumber, CancellationToken cancellationToken = default)
        {
            var assetPackage = await GetAssetMetadataAsync(packageId, revisionNumber, cancellationToken);
            return CreateAssetStaticData(assetPackage);
        }

        /// <inheritdoc cref="ICosmosAssetDataProvider.GetAssetMetadataAsync(IEnumerable{PackageIdentifier},CancellationToken)"/>
        public async Task<IEnumerable<Package>> GetAssetMetadataAsync(IEnumerable<PackageIdentifier> packageIds, CancellationToken cancellationToken = default)
        {
            return await Task.WhenAll(packageIds.Select(packageKey => _cosmosClient.GetPackageAsync(packageKey.PackageId, packageKey.RevisionNumber, ActiveLanguageCountryCode,  cancellationToken)));
        }

        /// <inheritdoc cref="ICosmosAssetDataProvider.GetAssetMetadataAsync(IEnumerable{Guid},CancellationToken)"/>
        public Task<IEnumerable<Package>> GetAssetMetadataAsync(IEnumerable<Guid> packageIds, CancellationToken cancellationToken = default)
        {
            var packageKeys = packageIds.Select(packageId => packageId.ToString()).ToArray();
            return _cosmosClient.FindPackagesAsync(packageKeys, ActiveLanguageCountryCode, cancellationToken);
        }

        /// <inheritdoc cref="ICosmosAssetDataProvider.GetAssetAttributesAsync(Guid,CancellationToken)"/>
        public Task<IEnumerable<string>> GetAssetAttributesAsync(Guid packageId, CancellationToken cancellationToken = default)
        {
            var packageKey = packageId.ToString();
            return _cosmosClient.GetAttributesAsync(packageKey, cancellationToken);
        }

        /// <inheritdoc cref="ICosmosAssetDataProvider.GetAssetAttributesAsync(IEnumerable{Guid},CancellationToken)"/>
        public async Task<ImmutableDictionary<Guid, IEnumerable<string>>> GetAssetAttributesAsync(IEnumerable<Guid> packageIds, CancellationToken cancellationToken = default)
        {
            var attributesResults = await Task.WhenAll(packageIds.Select(packageId => GetAssetAttributesAsync(packageId, cancellationToken)));
            return packageIds.Zip(attributesResults, (packageId, attributes) => (packageId, attributes)).ToImmutableDictionary(pair => pair.packageId, pair => pair.attributes);
        }

        public async Task<ImmutableDictionary<Guid, ImmutableArray<uint>>> GetTagIdsAsync(IEnumerable<Guid> packageIds, CancellationToken cancellationToken = default)
        {
            var packageKeys = packageIds.Select(packageId => packageId.ToString()).ToArray();
            return (await _cosmosClient.FindPackagesAsync(packageKeys, ActiveLanguageCountryCode, cancellationToken).ConfigureAwait(false))
                .ToImmutableDictionary(package => new Guid(package.Identification.Id), package => package.Details.Tags.Select(tag => tag.Id).ToImmutableArray());
        }

        /// <inheritdoc cref="ICosmosAssetDataProvider.GetAssetMetadataAsync(Guid,uint,CancellationToken)"/>
        public Task<Package> GetAssetMetadataAsync(Guid packageId, uint revisionNumber, CancellationToken cancellationToken = default)
        {
            var packageKey = packageId.ToString();
            return _cosmosClient.GetPackageAsync(packageKey, revisionNumber, ActiveLanguageCountryCode, cancellationToken);
        }

        private CosmosAssetStaticData CreateAssetStaticData(Package assetPackage)
        {
            var staticData = new CosmosAssetStaticData(_languagesProvider);

            var packageId = new Guid(assetPackage.Identification.Id);
            var name = assetPackage.Details.Name;
            staticData.AddName(packageId, name);
            staticData.AddOutline(packageId, () => GetAssetOutlineAsync(packageId));
            staticData.AddThumbnail(packageId, () => GetPreviewImageAsync(assetPackage));

            return staticData;
        }

        private CosmosAssetStaticData CreateAssetStaticData(IEnumerable<Package> assetPackages)
        {
            var staticData = new CosmosAssetStaticData(_languagesProvider);

            foreach (var assetPackage in assetPackages)
            {
                var packageId = new Guid(assetPackage.Identification.Id);
                var name = assetPackage.Details.Name;
                staticData.AddName(packageId, name);
                staticData.AddOutline(packageId, () => GetAssetOutlineAsync(packageId));
                staticData.AddThumbnail(packageId, () => GetPreviewImageAsync(assetPackage));
            }

            return staticData;
        }

        private async Task<IEnumerable<AssetDefinition>> GetAssetDefinitionsAsync(IEnumerable<Package> assetPackages, CancellationToken cancellationToken = default)
        {
            return await Task.WhenAll(assetPackages.Select(assetPackage => GetAssetDefinitionAsync(assetPackage, cancellationToken)));
        }

        private async Task<AssetDefinition> GetAssetDefinitionAsync(Package assetPackage, CancellationToken cancellationToken = default)
        {
            var packageId = new Guid(assetPackage.Identification.Id);
            var revisionNumber = assetPackage.Details.CurrentRevision.Number;

            // Outline
            var assetOutline = await GetAssetOutlineAsync(packageId, cancellationToken);

            // Preview Image
            var previewImage = await GetPreviewImageAsync(assetPackage, cancellationToken);

            // Asset Definition
            var assetDefinition = new AssetDefinition
            {
                Id = packageId,
                Revision = (int) revisionNumber,
                Name = assetPackage.Details.Name,
                Outline = assetOutline,
                PreviewImage = previewImage
            };

            return assetDefinition;
        }

        private async Task<AssetOutline> GetAssetOutlineAsync(Guid packageId, CancellationToken cancellationToken = default)
        {
            var packageKey = packageId.ToString();
            var outline = await _cosmosClient.GetOutlineAsync(packageKey, cancellationToken);
            return JsonConvert.DeserializeObject<AssetOutline>(outline.Outline);
        }

        /// <summary>
        /// Gets the preview image of the specified asset.
        /// </summary>
        /// <param name="assetPackage">The asset package to retrieve images from.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The task result contains the preview image or null if there is no preview image available.</returns>
        /// <remarks>
        /// Preview images downloaded from Cosmos are cached in order to share images of assets with same revision ID on multiple AssetCategories
        /// </remarks>
        private Task<SKBitmap> GetPreviewImageAsync(Package assetPackage, CancellationToken cancellationToken = default)
        {
            var packageId = new Guid(assetPackage.Identification.Id);

            Task<SKBitmap> downloadTask = null;
            // AddOrUpdate may run either delegate more than once under contention; downloadTask
            // holds the task from the delegate that last ran, which can differ from the one
            // stored, and a discarded call still starts a download.
            _previewImageCache.AddOrUpdate(packageId, _ => {
                // No cancellation token is passed, because the task is shared through the cache
                // and must not be cancelled by the first caller that gives up.
                downloadTask = DownloadPreviewImageAsync(assetPackage);
                return new WeakReference<Task<SKBitmap>>(downloadTask);
            }, (_, weakReference) =>
            {
                // The cache holds only weak references, so a preview task that nobody else
                // references can be collected; in that case the image is downloaded again and a
                // fresh reference is stored.
                if (weakReference.TryGetTarget(out downloadTask))
                {
                    return weakReference;
                }
                downloadTask = DownloadPreviewImageAsync(assetPackage);
                return new WeakReference<Task<SKBitmap>>(downloadTask);
            });

            // WaitAsync lets this caller stop waiting on cancellation without cancelling the
            // shared download, which other categories showing the same asset may still await.
            return downloadTask?.WaitAsync(cancellationToken);
        }

        private async Task<SKBitmap> DownloadPreviewImageAsync(Package assetPackage, CancellationToken cancellationToken = default)
        {
            var previewImage = assetPackage.Details.PreviewImages.FirstOrDefault();
            if (previewImage == null)
            {
                // A package without preview images yields a null bitmap rather than an exception.
                return null;
            }

            var downloadedData = await _cosmosClient.DownloadFileAsync(previewImage.Path, cancellationToken);

            return await Task.Run(() =>
            {
                // Decoding and resizing run on the thread pool so large images do not block the
                // caller.
                var bitmap = SKBitmap.Decode(downloadedData);

                //Downsample images exceeding the max dimensions which would cause box not to be checked immediately (Whole Project category would be showing as unchecked for a couple seconds until those are decoded )
                if(bitmap.Width <= MaxThumbnailSizeInPixels && bitmap.Height <= MaxThumbnailSizeInPixels && bitmap.BytesPerPixel <= MaxThumbnailBytesPerPixel)
                {
                    return bitmap;
                }

                //We only downsample larger images straight away, the rest goes through the DownSample on the fly inside library environment viewmodel
                double scale = (double)MaxThumbnailSizeInPixels/Math.Max(bitmap.Width, bitmap.Height);
                // The casts truncate, so a side can come out one pixel below the exact scaled
                // value, for example 1000x333 at scale 0.4 gives 400x133.
                var downSampledSize = new SKSizeI((int)(bitmap.Width * scale), (int)(bitmap.Height * scale));

                var resizedBitmap = bitmap.Resize(downSampledSize, new SKSamplingOptions(SKCubicResampler.Mitchell));
                // The original is disposed once the resized copy exists, so only one full-size
                // bitmap per asset stays alive.
                bitmap.Dispose();

                return resizedBitmap;
            }, cancellationToken);
        }

        #endregion

        #region Asset Package

        /// <inheritdoc cref="ICosmosAssetDataProvider.DownloadAssetsToCacheAsync(IEnumerable{Guid},CancellationToken)"/>
        public async Task<CosmosAssetDownloadResult> DownloadAssetsToCacheAsync(IEnumerable<Guid> packageIds, CancellationToken cancellationToken = default)
        {
            // Downloads are serialized so the check for missing ids and the start of their
            // downloads cannot interleave between callers and request the same package twice.
            await _packageDownloadSemaphore.WaitAsync(cancellationToken);
            try
            {
                // Listening starts before the downloads are requested or awaited, so a completion
                // event raised right after a request, or for a download still running, is not missed.
                _packageStatusListener.StartListening();

                // Start downloads for packages not yet pending (downloading or completed)
                if (packageIds.Except(_pendingPackageDownloads.Keys).ToArray() is { Length: > 0 } missingPackageIds)
                {
                    await StartPackageDownloadsAsync(missingPackageIds, cancellationToken);
                }

                // Wait for downloads to complete
                return await WaitPackageDownloadsAsync(packageIds, cancellationToken);
            }
            finally
            {
                // Listening stops once this batch is awaited, including on failure or
                // cancellation, so status events are only received while a call is active.
                _packageStatusListener.StopListening();

                _packageDownloadSemaphore.Release();
            }
        }

        /// <inheritdoc cref="ICosmosAssetDataProvider.LoadAssetPackageAsync"/>
        public async Task<Eltador.FileFormats.AssetFormat.Serialization.AssetPackage> LoadAssetPackageAsync(Guid packageId, CancellationToken cancellationToken = default)
        {
            // A package seen before reuses its finished entry; otherwise it is downloaded, or its
            // running download awaited while listening, and the entry is then read.
            if (!_pendingPackageDownloads.TryGetValue(packageId, out var packageDownloadTask) || !packageDownloadTask.Task.IsCompleted)
            {
                await DownloadAssetsToCacheAsync(new[] { packageId }, cancellationToken);

                // The indexer assumes the download call always leaves an entry for this id;
                // StartPackageDownloadsAsync records a failure entry for ids it could not start,
                // unless the wait on the semaphore was cancelled.
                packageDownloadTask = _pendingPackageDownloads[packageId];
            }

            var packageInfo = await packageDownloadTask.Task.WaitAsync(cancellationToken);
            var packageCachePath = await ExtractAssetArchiveAsync(packageInfo.PackagePath, cancellationToken);

            // The extracted location is recorded so the cache lookups below and
            // GetAssetPackageCachePath can find it.
            _packageCacheLocations[packageId] = packageCachePath;

            return await LoadAssetFromCacheAsync(packageId, cancellationToken);
        }

        /// <inheritdoc cref="ICosmosAssetDataProvider.RefreshCachedAssets"/>
        public void RefreshCachedAssets(IEnumerable<Guid> packageIds)
        {
            foreach (var packageId in packageIds)
            {
                // Removing the entry makes the next DownloadAssetsToCacheAsync treat the package
                // as missing and request it again; extracted files and recorded cache locations
                // are left in place.
                _pendingPackageDownloads.TryRemove(packageId, out _);
            }
        }

        /// <summary>
        /// Start the Cosmos downloads process for the specified asset packages.
        /// </summary>
        /// <param name="packageIds">The asset packages to start the downloads of.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns></returns>
        private async Task StartPackageDownloadsAsync(IEnumerable<Guid> packageIds, CancellationToken cancellationToken = default)
        {
            try
            {
                var assetPackages = await GetAssetMetadataAsync(packageIds, cancellationToken);

                var packagesToDownload = new List<Package>();
                var packagesToDelete = new List<Package>();
                foreach (var assetPackage in assetPackages)
                {
                    // Each status decides whether the package is downloaded, deleted first and
                    // re-downloaded, resolved from the existing local copy or failed right away.
                    switch (assetPackage.Availability)
                    {
                        // We still have to re-download repackaged assets
                        // (representation has been deleted due to scale-up, source file mtime was older than representation mtime).
                        case Package.Types.PackageAvailabilityStatus.Repackaged:
                        // Asset is flagged for re-download (by robots).
                        case Package.Types.PackageAvailabilityStatus.Redownload:
                            packagesToDownload.Add(assetPackage);
                            OnAssetPackageDownloadStarted(assetPackage);
                            break;

                        // Exists in the cache so check if already cached at latest revision.
                        case Package.Types.PackageAvailabilityStatus.Downloaded:
                        {
                            var assetPackageId = new Guid(assetPackage.Identification.Id);
                            var revisionNumber = assetPackage.Details.CurrentRevision.Number;

                            try
                            {
                                string packagePath = null;
                                try
                                {
                                    // If file doesn't exist this will throw exception for retrying download.
                                    packagePath = await ResolveAssetArchiveAsync(assetPackageId, revisionNumber, cancellationToken);
                                }
                                catch (Exception e) when (e is MissingTargetAssetPackageException or AssetPackageException)
                                {
                                    _logger.LogInformation("Will delete and re-download because " + e.Message);
                                }

                                if (string.IsNullOrEmpty(packagePath))
                                {
                                    // Asset not found in cache, re-download.
                                    packagesToDownload.Add(assetPackage);
                                    packagesToDelete.Add(assetPackage);
                                    OnAssetPackageDownloadStarted(assetPackage);
                                }
                                else
                                {
                                    // Asset already cached at this revision.
                                    var packageInfo = new CosmosAssetPackageInfo
                                    {
                                        PackageId = assetPackageId,
                                        RevisionNumber = revisionNumber,
                                        PackagePath = packagePath
                                    };
                                    OnAssetPackageDownloadCompleted(packageInfo);
                                }
                            }
                            catch (Exception x)
                            {
                                // Leave the asset in a pending state, to allow try again later.
                                // Awaiting download now will throw exception.
                                OnAssetPackageDownloadFailed(assetPackageId, x);
                            }
                            break;
                        }

                        // Asset needs recalculation and will be robot-downloaded again
                        // (representation or source file mtime are older or equal to representation mtime check).
                        case Package.Types.PackageAvailabilityStatus.WillRedownload:
                            packagesToDownload.Add(assetPackage);
                            packagesToDelete.Add(assetPackage);
                            OnAssetPackageDownloadStarted(assetPackage);
                            break;

                        default:
                            OnAssetPackageDownloadFailed(new Guid(assetPackage.Identification.Id),
                                additionalInfo: $"Status='{assetPackage.Availability}'");
                            break;
                    }
                }

                // Can appear on FindPackages returning less packages than requested. This should not happen since requested assets are always handed out to Cosmos robots.
                var missingAssetPackageIds = packageIds.Except(_pendingPackageDownloads.Keys).ToList();
                if (missingAssetPackageIds.Count > 0)
                {
                    _logger.LogWarning($"{missingAssetPackageIds.Count} requested Asset Packages were not returned (not available in Cosmos)");
                    OnAssetPackagesDownloadFailed(missingAssetPackageIds, null, "Missing Asset (not available in Cosmos)");
                }

                // Extracted copies and the stored packages are removed before downloading again,
                // so a new download does not resolve to or extract over stale content.
                if (packagesToDelete.Count > 0)
                {
                    await PurgeAssetArchiveCacheAsync(packagesToDelete, cancellationToken);
                    await DeleteAssetPackagesAsync(packagesToDelete, cancellationToken);
                }

                if (packagesToDownload.Count > 0)
                {
                    await DownloadAssetPackagesAsync(packagesToDownload, cancellationToken);
                }
            }
            catch (Exception e)
            {
                // Any failure in metadata lookup, deletion or starting downloads fails every
                // requested id; ids already completed keep their result because TrySetException
                // does nothing on a finished task.
                OnAssetPackagesDownloadFailed(packageIds, e);
            }
        }

        /// <summary>
        /// Waits for the Cosmos download process of the specified asset packages to complete.
        /// </summary>
        /// <param name="packageIds">The asset packages to wait for the download process to complete.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The task result contains the information of downloaded asset packages.</returns>
        private async Task<CosmosAssetDownloadResult> WaitPackageDownloadsAsync(IEnumerable<Guid> packageIds, CancellationToken cancellationToken = default)
        {
            var pendingDownloads = new Dictionary<Guid, Task<CosmosAssetPackageInfo>>();
            foreach (var packageId in packageIds)
            {
                // Ids without a pending entry are skipped and appear in neither result.
                if (_pendingPackageDownloads.TryGetValue(packageId, out var packageDownloadTask))
                {
                    // TryAdd ignores duplicate ids in the input.
                    pendingDownloads.TryAdd(packageId, packageDownloadTask.Task);
                }
            }

            try
            {
                // Failures are swallowed so every package is classified below; a cancelled wait
                // also lands here, and unfinished packages are then reported in neither list.
                await Task.WhenAll(pendingDownloads.Values).WaitAsync(cancellationToken);
            }
            catch
            {
                // Exceptions are handled below
            }

            var successfulPackageInfos = pendingDownloads.Where(pendingDownload => pendingDownload.Value.IsCompletedSuccessfully).ToDictionary(pendingDownload => pendingDownload.Key, pendingDownload => pendingDownload.Value.Result);

            // Tasks fault only with an AssetPackageException set by OnAssetPackageDownloadFailed,
            // so the inner exception is that single cause.
            var failedPackageExceptions = pendingDownloads.Where(pendingDownload => pendingDownload.Value.IsFaulted).ToDictionary(pendingDownload => pendingDownload.Key, pendingDownload => pendingDownload.Value.Exception.InnerException);

            return new CosmosAssetDownloadResult
            {
                Succeeded = successfulPackageInfos.AsReadOnly(),
                Failed = failedPackageExceptions.AsReadOnly()
            };
        }

        /// <summary>
        /// Downloads the specified asset packages.
        /// </summary>
        /// <param name="assetPackages">The asset packages to download.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns></returns>
        /// <remarks>
        /// Returns when all the download requests have been started, asynchronous downloads can continue.
        /// </remarks>
        private Task DownloadAssetPackagesAsync(IEnumerable<Package> assetPackages, CancellationToken cancellationToken = default)
        {
            // Downloads are still requested when signed out; only a warning is logged, and the
            // requests are expected to fail and be reported through the status listener.
            if (_accountManager.State != AccountState.SignedIn)
            {
                _logger.LogWarning("Authentication is required to download Cosmos assets. User must sign in before any downloads can succeed.");
            }

            // Completes when every download has been requested; the actual completion arrives
            // later as a status event.
            return Task.WhenAll(assetPackages.Select(assetPackage => DownloadAssetPackageAsync(assetPackage, cancellationToken)));
        }

        /// <summary>
        /// Deletes the specified asset packages stored in Cosmos.
        /// </summary>
        /// <param name="assetPackages">The asset packages to delete.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns></returns>
        private Task DeleteAssetPackagesAsync(IEnumerable<Package> assetPackages, CancellationToken cancellationToken = default)
        {
            var packageKeys = assetPackages.Select(assetPackage => assetPackage.Identification.Id).ToArray();
            return _cosmosClient.DeletePackagesAsync(packageKeys, cancellationToken);
        }

        /// <summary>
        /// Downloads the specified asset package.
        /// </summary>
        /// <param name="assetPackage">The asset package to download.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns></returns>
        private Task DownloadAssetPackageAsync(Package assetPackage, CancellationToken cancellationToken = default)
        {
            var packageKey = assetPackage.Identification.Id;
            var revisionNumber = assetPackage.Details.CurrentRevision.Number;

            _logger.LogInformation($"Download Name='{assetPackage.Details.Name}'; Id={packageKey}; Revision={revisionNumber}; Size={assetPackage.Details.Size};");

            return _cosmosClient.DownloadPackageAsync(packageKey, revisionNumber, ActiveLanguageCountryCode, cancellationToken);
        }

        /// <summary>
        /// Resolves a path to the asset archive (cache directory or the Cosmos lru_cache paths).
        /// </summary>
        /// <param name="packageId">The package identifier of the asset.</param>
        /// <param name="revisionNumber">The revision number of the package.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns></returns>
        private async Task<string> ResolveAssetArchiveAsync(Guid packageId, uint revisionNumber, CancellationToken cancellationToken = default)
        {
            var packageKey = packageId.ToString();

            var representations = await _cosmosClient.GetRepresentationsAsync(packageKey, revisionNumber, cancellationToken);

            // Only representations built for this application are usable; others are ignored.
            const Representation.Types.Target expectedTarget = Representation.Types.Target.Eltador;
            var eltadorRepresentations = representations.Where(representation => representation.Targets.Contains(expectedTarget)).ToArray();
            if (eltadorRepresentations.Length == 0)
            {
                throw new MissingTargetAssetPackageException(packageId, AssetSourceType.Cosmos, expectedTarget);
            }

            var zipFilePaths = eltadorRepresentations.SelectMany(representation => representation.Assets).Select(asset => asset.File).Where(file => file.Format == global::Content.V1Beta2.File.Types.Format.Zip).Select(file => file.Path).ToArray();
            var cacheFilePaths = await _cosmosClient.ResolveFilePathsAsync(packageKey, revisionNumber, zipFilePaths, cancellationToken);
            
            // The first resolved path that exists on disk wins; empty entries or files missing
            // from the local store are skipped.
            var assetFilePath = cacheFilePaths.FirstOrDefault(filePath => !string.IsNullOrEmpty(filePath) && _fileSystemProvider.Exists(filePath));
            if (string.IsNullOrEmpty(assetFilePath))
            {
                throw new AssetPackageException(packageId, AssetSourceType.Cosmos, $"Asset package {packageId} not found");
            }

            return assetFilePath;
        }

        /// <summary>
        /// Purge the asset archives of the specified asset packages from the cache directory.
        /// </summary>
        /// <param name="assetPackages">The asset packages to purge.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns></returns>
        private Task PurgeAssetArchiveCacheAsync(IEnumerable<Package> assetPackages, CancellationToken cancellationToken = default)
        {
            // Delegate to background thread for better cooperative cancellation.
            return Task.Run(() => PurgeAssetArchiveCache(assetPackages), cancellationToken);
        }

        /// <summary>
        /// Purge the asset archives of the specified asset packages from the cache directory.
        /// </summary>
        /// <param name="assetPackages">The asset packages to purge.</param>
        private void PurgeAssetArchiveCache(IEnumerable<Package> assetPackages)
        {
            foreach (var assetPackage in assetPackages)
            {
                var packageCachePath = Path.Combine(CacheDirectoryPath, assetPackage.Identification.Id);
                if (_fileSystemProvider.DirectoryExists(packageCachePath))
                {
                    _fileSystemProvider.DeleteDirectory(packageCachePath, recursive: true);
                }
            }
        }

        /// <summary>
        /// Extract the asset archive into the cache directory.
        /// </summary>
        /// <param name="archivePath">The archive file path.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The task result contains the extracted asset cache path.</returns>
        private Task<string> ExtractAssetArchiveAsync(string archivePath, CancellationToken cancellationToken = default)
        {
            // Keyed by archive path so concurrent loads of the same archive share one extraction;
            // a failed result or one whose directory no longer exists is replaced by a new
            // extraction.
            var extraction = _pendingPackageExtractions.GetOrAdd(archivePath, _ => Task.Run(() => ExtractAssetArchive(archivePath)));
            if (extraction.IsFaulted || (extraction.IsCompletedSuccessfully && !_fileSystemProvider.DirectoryExists(extraction.Result)))
            {
                _pendingPackageExtractions.TryRemove(new KeyValuePair<string, Task<string>>(archivePath, extraction));
                extraction = _pendingPackageExtractions.GetOrAdd(archivePath, _ => Task.Run(() => ExtractAssetArchive(archivePath)));
            }
            return extraction.WaitAsync(cancellationToken);
        }

        /// <summary>
        /// Extracts the specified asset archive into a directory of the cache directory.
        /// </summary>
        /// <param name="archivePath">The Cosmos cached file path of the asset archive.</param>
        /// <returns>The target location of the extracted asset archive.</returns>
        private string ExtractAssetArchive(string archivePath)
        {
            // The archive's file name without extension is used as the cache subdirectory name.
            var packageId = Path.GetFileNameWithoutExtension(archivePath);
            var packageCachePath = Path.Combine(CacheDirectoryPath, packageId);

            using var archiveStream = _fileSystemProvider.OpenRead(archivePath);

            _archiveExtractor.ExtractAll(archiveStream, packageCachePath);

            return packageCachePath;
        }

        /// <inheritdoc cref="ICosmosAssetDataProvider.GetAssetPackageCachePath"/>
        public string GetAssetPackageCachePath(Guid packageId)
        {
            if (!_packageCacheLocations.TryGetValue(packageId, out var packageCachePath))
            {
                throw new AssetPackageException(packageId, AssetSourceType.Cosmos, $"Asset package not extracted in cache: {packageId}");
            }

            if (!_fileSystemProvider.DirectoryExists(packageCachePath))
            {
                throw new AssetPackageException(packageId, AssetSourceType.Cosmos, $"Asset package directory not found: {packageCachePath}");
            }

            return packageCachePath;
        }

        /// <inheritdoc cref="ICosmosAssetDataProvider.LoadAssetFromCacheAsync"/>
        public Task<AssetPackage> LoadAssetFromCacheAsync(Guid packageId, CancellationToken cancellationToken = default)
        {
            return Task.Run(() => LoadAssetFromCache(packageId), cancellationToken);
        }

        /// <inheritdoc cref="ICosmosAssetDataProvider.LoadAssetFromCache"/>
        public AssetPackage LoadAssetFromCache(Guid packageId)
        {
            if (TryLoadAssetFromCache(packageId, out var assetPackage))
            {
                return assetPackage;
            }

            throw new AssetPackageException(packageId, AssetSourceType.Cosmos, "Asset definition not found.");
        }

        /// <inheritdoc cref="ICosmosAssetDataProvider.TryLoadAssetFromCache"/>
        public bool TryLoadAssetFromCache(Guid packageId, out AssetPackage assetPackage)
        {
            assetPackage = default;

            if (!_packageCacheLocations.TryGetValue(packageId, out var packageCachePath))
            {
                _logger.LogWarning($"Asset package not extracted in cache: {packageId}");
                return false;
            }

            if (!_fileSystemProvider.DirectoryExists(packageCachePath))
            {
                _logger.LogWarning($"Asset package directory not found: {packageCachePath}");
                return false;
            }

            try
            {
                // Definition files are tried first; the glTF file named after the package is only
                // a fallback when no definition file is found.
                return TryLoadAssetFromJson(packageCachePath, packageId, out assetPackage)
                    || TryLoadAssetFromGltf(packageCachePath, packageId, out assetPackage);
            }
            catch (Exception e)
            {
                _logger.LogException(e, $"Failed to load asset package from cache: {packageCachePath}", LogLevel.Error);
                return false;
            }
        }
        
        private bool TryLoadAssetFromJson(string packagePath, Guid packageId, out AssetPackage assetPackage)
        {
            foreach (var filePath in _fileSystemProvider.EnumerateFiles(packagePath, "*_definition.json", SearchOption.TopDirectoryOnly))
            {
                var filename = Path.GetFileNameWithoutExtension(filePath);

                // File names are expected as "<guid>_definition"; the part before the first
                // underscore is parsed as the material id, and files whose prefix is not a GUID
                // are skipped.
                int splitIndex = filename.IndexOf('_');

                if (splitIndex >= 0 && Guid.TryParse(filename[..splitIndex], out var packageMaterialId))
                {
                    assetPackage = _assetLoader.LoadAssetPackage(filePath, packageId, packageMaterialId);
                    return true;
                }
            }

            assetPackage = default;
            return false;
        }
        
        private bool TryLoadAssetFromGltf(string packagePath, Guid packageId, out AssetPackage assetPackage)
        {
            var gltfPath = Path.Combine(packagePath, $"{packageId}.gltf");
            
            if (_fileSystemProvider.Exists(gltfPath))
            {
                // A glTF package has no separate material id, so the package id is used for both.
                assetPackage = _assetLoader.LoadAssetPackage(gltfPath, packageId, packageId);
                return true;
            }

            assetPackage = default;
            return false;
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Occurs when a Cosmos Desktop notification item for an asset download is raised.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="eventArgs">An instance of <see cref="CosmosPackageStatusChangeEventArgs"/> containing data associated with the event.</param>
        private void OnAssetPackageStatusChanged(object sender, CosmosPackageStatusChangeEventArgs eventArgs)
        {
            var packageId = new Guid(eventArgs.PackageId);
            var revisionNumber = eventArgs.RevisionNumber;
            switch (eventArgs.Status)
            {
                // Downloaded
                case Package.Types.PackageAvailabilityStatus.Downloaded:
                {
                    // Not awaited because event handlers cannot be async;
                    // HandleAssetPackageReadyAsync catches its own exceptions and reports them as
                    // a package failure.
                    HandleAssetPackageReadyAsync(packageId, revisionNumber);
                    break;
                }

                // Failed to download
                case Package.Types.PackageAvailabilityStatus.Failed:
                {
                    OnAssetPackageDownloadFailed(packageId,
                        additionalInfo: $"Status='{eventArgs.Status}'");
                    break;
                }
            }
        }

        private async Task HandleAssetPackageReadyAsync(Guid packageId, uint revisionNumber, CancellationToken cancellationToken = default)
        {
            try
            {
                var packagePath = await ResolveAssetArchiveAsync(packageId, revisionNumber, cancellationToken);
                // A missing archive throws inside ResolveAssetArchiveAsync and is reported in the
                // catch; this check covers an empty result.
                if (string.IsNullOrEmpty(packagePath))
                {
                    OnAssetPackageDownloadFailed(packageId, additionalInfo: "Package path is empty.");
                    return;
                }

                var packageInfo = new CosmosAssetPackageInfo
                {
                    PackageId = packageId,
                    RevisionNumber = revisionNumber,
                    PackagePath = packagePath
                };

                OnAssetPackageDownloadCompleted(packageInfo);
            }
            catch (Exception e)
            {
                OnAssetPackageDownloadFailed(packageId, e);
            }
        }

        /// <summary>
        /// Raised when an asset package started to download from Cosmos.
        /// </summary>
        /// <param name="assetPackage">The package with the associated asset.</param>
        private void OnAssetPackageDownloadStarted(Package assetPackage)
        {
            var packageId = new Guid(assetPackage.Identification.Id);
            // TryAdd keeps an existing entry, so a package restarted while its old entry is still
            // present keeps that entry rather than getting a new one.
            _pendingPackageDownloads.TryAdd(packageId, new TaskCompletionSource<CosmosAssetPackageInfo>());
        }

        /// <summary>
        /// Raised when an asset package was downloaded from Cosmos.
        /// </summary>
        /// <param name="packageInfo">The information of the downloaded asset package.</param>
        private void OnAssetPackageDownloadCompleted(CosmosAssetPackageInfo packageInfo)
        {
            var packageId = packageInfo.PackageId;
            // GetOrAdd covers completions for ids never marked as started, such as cached packages
            // or events arriving without a preceding start; TrySetResult ignores a second
            // completion.
            _pendingPackageDownloads.GetOrAdd(packageId, _ => new TaskCompletionSource<CosmosAssetPackageInfo>()).TrySetResult(packageInfo);
        }

        /// <summary>
        /// Raised when multiple asset packages failed to download from Cosmos.
        /// </summary>
        /// <param name="packageIds">The packages to fail with the given exception.</param>
        /// <param name="exception">The exception to fail the packages with.</param>
        /// <param name="additionalInfo">Additional info that was yet added when reporting the exception.</param>
        private void OnAssetPackagesDownloadFailed(IEnumerable<Guid> packageIds, Exception exception = null, string additionalInfo = "")
        {
            foreach (var packageId in packageIds)
            {
                OnAssetPackageDownloadFailed(packageId, exception, additionalInfo);
            }
        }

        /// <summary>
        /// Raised when an asset package failed to download from Cosmos.
        /// </summary>
        /// <param name="packageId">The packages to fail with the given exception.</param>
        /// <param name="exception">The exception to fail the packages with.</param>
        /// <param name="additionalInfo">Additional info that was yet added when reporting the exception.</param>
        private void OnAssetPackageDownloadFailed(Guid packageId, Exception exception = null, string additionalInfo = "")
        {
            // The entry is created if missing so the failure is visible to any later wait on this
            // id.
            var taskCompletionSource = _pendingPackageDownloads.GetOrAdd(packageId, _ => new TaskCompletionSource<CosmosAssetPackageInfo>());

            // Any other exception, or none, is wrapped so callers always see an
            // AssetPackageException carrying the package id.
            if (exception is not AssetPackageException packageException)
            {
                // TrimEnd drops the trailing space when no additional info is given.
                var errorMessage = $"Asset package {packageId} failed to download. {additionalInfo}".TrimEnd();
                packageException = new AssetPackageException(packageId, AssetSourceType.Cosmos, errorMessage, exception);
            }

            taskCompletionSource.TrySetException(packageException);
        }

        #endregion
    }
}
