/*
 * Downloads render data for assets into one folder per asset under the application cache and
 * reports where each asset's glTF file is expected. The download method skips assets whose file
 * already exists and asks the render-data API about the rest in draft or active state. It then
 * fetches each returned URL in parallel and unpacks the zip into that asset's folder.
 * GetPathToCachedAssetModel serves as both the existence check and the extraction target, so the
 * two agree on layout.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Eltador.AssetDeployment.Clients;
using Eltador.AssetDeployment.Dtos.Assets;
using Eltador.AssetDeployment.Dtos.Legacy;
using Eltador.FileSystem;
using Eltador.IO;
using Eltador.Network;
using Eltador.Versioning;
using Eltador.ViewModels.AssetsModernApi;
using Eltador.WebServices;
using Eltador.WebServices.Filters;

namespace Eltador.ViewModels.Renderer;

public class RpcReplacementProvider : IRpcReplacementProvider
{
    private readonly IFileSystemProvider _fileSystemProvider;
    private readonly IAssetRenderDataApiClient _assetRenderDataApiClient;
    private readonly IHttpProvider _httpProvider;
    private readonly ZipArchiveExtractor _zipArchiveExtractor;
    private readonly ILogger _logger;
    private readonly string _cacheDirectory;

    public RpcReplacementProvider(
        IFileSystemProvider fileSystemProvider,
        IAssetRenderDataApiClient assetRenderDataApiClient,
        IHttpProvider httpProvider,
        ZipArchiveExtractor zipArchiveExtractor,
        IApplicationDirectories applicationDirectories,
        ILogger logger)
    {
        _fileSystemProvider = fileSystemProvider;
        _assetRenderDataApiClient = assetRenderDataApiClient;
        _httpProvider = httpProvider;
        _zipArchiveExtractor = zipArchiveExtractor;
        _logger = logger;
        _cacheDirectory = Path.Combine(applicationDirectories.Cache, "Assets", "RpcReplacements");
    }

    /// <summary>
    /// Returns (succeeded, failed). Succeeded is the input minus failures, so cached assets and any
    /// the API did not return count as succeeded. Except also drops duplicates there, while the
    /// early return keeps them.
    /// </summary>
    public async Task<(Guid[], Guid[])> DownloadRpcReplacementsToCacheAsync(IEnumerable<Guid> assets, CancellationToken cancellationToken = default)
    {
        var downloadFailures = new ConcurrentBag<Guid>();

        // An asset counts as cached only when its .gltf file exists, so an earlier extraction that
        // lacks that file is requested again.
        var renderDataRequest = new FilterMetadataRequest
        {
            Guids = assets
                .Distinct()
                .Where(id => !_fileSystemProvider.Exists(GetPathToCachedAssetModel(id)))
                .ToArray(),
            State = new OneOrMany<AssetState>(new[] { AssetState.Draft, AssetState.Active }),
        };

        if (!renderDataRequest.Guids.Any())
        {
            return (assets.ToArray(), downloadFailures.ToArray());
        }

        var renderDataResponse = await _assetRenderDataApiClient.FilterAsync(renderDataRequest, cancellationToken).ConfigureAwait(false);

        // Uses the default parallelism. Each body catches its own exceptions, including
        // HttpRequestException from EnsureSuccessStatusCode and cancellation inside the body, so
        // one failed download is logged and recorded without stopping the rest.
        await Parallel.ForEachAsync(
            renderDataResponse,
            cancellationToken,
            async (r, parallelCancellation) =>
            {
                try
                {
                    var httpResponse = await _httpProvider.GetAsync(new Uri(r.RenderDataUrl), parallelCancellation);
                    httpResponse.EnsureSuccessStatusCode();

                    await using var responseStream = await httpResponse.Content.ReadAsStreamAsync(parallelCancellation).ConfigureAwait(false);

                    _zipArchiveExtractor.ExtractAll(responseStream, Path.GetDirectoryName(GetPathToCachedAssetModel(r.Guid)));
                }
                catch (Exception exception)
                {
                    _logger.LogException(exception, $"Failed to download renderer data for asset {r.Guid}.");
                    downloadFailures.Add(r.Guid);
                }
            }).ConfigureAwait(false);

        return (assets.Except(downloadFailures).ToArray(), downloadFailures.ToArray());
    }

    /// <summary>
    /// Example: asset g gives &lt;cache&gt;/Assets/RpcReplacements/g/g.gltf, with g in Guid's
    /// default lowercase hyphenated form. Guid.Empty gives null.
    /// </summary>
    public string? GetPathToCachedAssetModel(Guid asset)
    {
        if (asset == default)
        {
            return null;
        }

        return Path.Combine(_cacheDirectory, asset.ToString(), $"{asset}.gltf");
    }
}
