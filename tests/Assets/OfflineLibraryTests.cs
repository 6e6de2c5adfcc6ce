/*
 * Tests the offline library download against a local replacement of the deployment service, which
 * serves the assets published under the host's Servers/AssetDeployment folder. PublishAsset lays
 * out one asset as an active state file plus a zip that holds a triangle model. A download needs a
 * registered observer, and unregistering the observer cancels a running download. After both a
 * completed and a cancelled download the downloader reports that it is not downloading and has no
 * progress.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using Eltador.ViewModels.Assets;
using Xunit;

namespace Eltador.ViewModels.Tests.Assets;

/// <summary>Downloading the offline asset library from the asset deployment service (its local replacement on 127.0.0.1).</summary>
public sealed class OfflineLibraryTests : IDisposable
{
    private const string AddressVariable = "ELTADOR_ASSETDEPLOYMENT_URL";
    /// <summary>
    /// Read before the constructor overwrites the variable, so the old value can be put back once
    /// the host has been built.
    /// </summary>
    private readonly string? _previousAddress = Environment.GetEnvironmentVariable(AddressVariable);
    private readonly AssetsHost _host;

    public OfflineLibraryTests()
    {
        // The replacement's address comes from the host's setting; a free port keeps parallel runs apart.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Environment.SetEnvironmentVariable(AddressVariable, $"http://127.0.0.1:{port}/");
        _host = new AssetsHost();
        // Restoring the value right after construction confines the process-wide change to the
        // host's setup; a null previous value removes the variable again.
        Environment.SetEnvironmentVariable(AddressVariable, _previousAddress);
    }

    public void Dispose() => _host.Dispose();

    private void PublishAsset(Guid id)
    {
        var folder = Path.Combine(_host.RootFolder, "Servers", "AssetDeployment", id.ToString());
        Directory.CreateDirectory(folder);
        // The state file marks the asset Active, and the download later extracts the model from
        // renderdata.zip into a folder named after the id.
        File.WriteAllText(Path.Combine(folder, "asset.json"), """{"State":"Active"}""");
        using var zip = ZipFile.Open(Path.Combine(folder, "renderdata.zip"), ZipArchiveMode.Create);
        // The using declarations dispose the writer before the zip, so the entry is flushed before
        // the archive is written out.
        using var writer = new StreamWriter(zip.CreateEntry($"{id}.gltf").Open());
        writer.Write(AssetsHost.TriangleGltf);
    }

    [Fact]
    public async Task DownloadsTheOfflineAssetLibrary()
    {
        var asset = Guid.NewGuid();
        PublishAsset(asset);
        var downloader = _host.Resolve<OfflineAssetDownloader>();
        // The test class instance itself serves as the observer.
        _host.Resolve<OfflineAssetDownloadObserverRegistry>().RegisterObserver(this);
        var target = Path.Combine(_host.RootFolder, "Offline");

        var result = await downloader.DownloadAssets_Async(target);

        Assert.Equal([asset], result.LoadedAssetIds);
        Assert.Empty(result.FailedAssetIds);
        Assert.True(File.Exists(Path.Combine(target, asset.ToString(), $"{asset}.gltf")));
        Assert.False(downloader.IsDownloading);
        Assert.Null(downloader.Progress);
    }

    [Fact]
    public async Task TheDownloadIsCancelledWhenTheLastObserverLeaves()
    {
        PublishAsset(Guid.NewGuid());
        var downloader = _host.Resolve<OfflineAssetDownloader>();
        var observers = _host.Resolve<OfflineAssetDownloadObserverRegistry>();
        observers.RegisterObserver(this);

        var download = downloader.DownloadAssets_Async(Path.Combine(_host.RootFolder, "Offline"));
        // This was the only observer, so unregistering it right after the start cancels the
        // running download.
        observers.UnregisterObserver(this);

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => download);
        Assert.False(downloader.IsDownloading);
        Assert.Null(downloader.Progress);
    }

    [Fact]
    public void ADownloadNeedsAnObserver()
    {
        var downloader = _host.Resolve<OfflineAssetDownloader>();

        // Refused at once, before any task is started.
        var error = Record.Exception(() => { _ = downloader.DownloadAssets_Async(Path.Combine(_host.RootFolder, "Offline")); });

        Assert.IsType<InvalidOperationException>(error);
    }
}
