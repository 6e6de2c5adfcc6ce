/*
 * Lists the active assets through the render data client, then downloads each asset's archive in
 * parallel and extracts it to <target>/<guid>. A shared counter drives the progress reports, and
 * two concurrent bags record the loaded and failed ids for the result. Errors are logged per
 * asset, while cancellation ends the whole run.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Eltador.AssetDeployment.Clients;
using Eltador.AssetDeployment.Dtos.Assets;
using Eltador.AssetDeployment.Dtos.Legacy;
using Eltador.FileSystem;
using Eltador.Network;
using Eltador.WebServices.Filters;

namespace Eltador.ViewModels.Assets;

/// <summary>
/// Downloads the render data of every active asset of the asset deployment service into one folder
/// (&lt;target&gt;/&lt;guid&gt;/...), the offline asset library.
/// </summary>
public class AssetDownloader
{
    private readonly IAssetRenderDataApiClient _assetRenderDataApiClient;
    private readonly IHttpProvider _httpProvider;
    private readonly IZipArchiveExtractor _zipArchiveExtractor;
    private readonly ILogger _logger;

    public AssetDownloader(IAssetRenderDataApiClient assetRenderDataApiClient, IHttpProvider httpProvider, IZipArchiveExtractor zipArchiveExtractor, ILogger logger)
    {
        _assetRenderDataApiClient = assetRenderDataApiClient;
        _httpProvider = httpProvider;
        _zipArchiveExtractor = zipArchiveExtractor;
        _logger = logger;
    }

    public async Task<AssetLoadingResult> DownloadAllAssetsAsync(string targetDirectory, IProgress<(int completed, int total)> progress, CancellationToken cancellationToken)
    {
        // Only Active assets are listed, and their count is the total in every progress report.
        var assets = await _assetRenderDataApiClient.FilterAsync(new FilterMetadataRequest { State = new OneOrMany<AssetState>(new[] { AssetState.Active }) }, cancellationToken).ConfigureAwait(false);
        var loaded = new ConcurrentBag<Guid>();
        var failed = new ConcurrentBag<Guid>();
        var completed = 0;
        progress.Report((0, assets.Count));

        await Parallel.ForEachAsync(assets, cancellationToken, async (asset, ct) =>
        {
            try
            {
                using var response = await _httpProvider.GetAsync(new Uri(asset.RenderDataUrl), ct).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                _zipArchiveExtractor.ExtractAll(stream, Path.Combine(targetDirectory, asset.Guid.ToString()));
                loaded.Add(asset.Guid);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Any failure other than cancellation is caught here, so one bad asset never ends
                // the loop; an OperationCanceledException propagates and the method returns no
                // result.
                _logger.LogError(exception, "Failed to download asset {AssetId}.", asset.Guid);
                failed.Add(asset.Guid);
            }

            // This is reached after a success or a caught failure. Interlocked.Increment numbers
            // each finished asset, so three assets report 1, 2 and 3 after the initial 0.
            progress.Report((Interlocked.Increment(ref completed), assets.Count));
        }).ConfigureAwait(false);

        // ConcurrentBag keeps no order, so neither array follows the order of the asset list.
        return new AssetLoadingResult(loaded.ToArray(), failed.ToArray());
    }
}
