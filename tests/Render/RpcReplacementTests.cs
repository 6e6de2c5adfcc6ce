/*
 * Tests how RPC entities are replaced by downloadable asset models. Publish lays out an asset's
 * render data archive where the asset deployment server serves it from under the host root. The
 * provider then downloads these archives into a local cache and sorts the ids into downloaded and
 * failed. The parser maps an RPC id either to a fixed replacement by name or to a model of its
 * category.
 */
using System.IO.Compression;
using Eltador.ViewModels.AssetsModernApi;
using Eltador.ViewModels.Renderer;
using Xunit;

namespace Eltador.ViewModels.Tests.Render;

public sealed class RpcReplacementTests : IDisposable
{
    private readonly RenderHost _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>Publishes an asset's render data on the asset deployment replacement.</summary>
    private void Publish(Guid asset, bool validArchive = true)
    {
        // The folder under Servers/AssetDeployment is named after the asset id, and that is where
        // the download looks for it.
        var folder = Path.Combine(_host.Root, "Servers", "AssetDeployment", asset.ToString());
        Directory.CreateDirectory(folder);
        var archive = Path.Combine(folder, "renderdata.zip");
        if (!validArchive)
        {
            // Plain text under the zip name makes this download fail at extraction time.
            File.WriteAllText(archive, "not a zip");
            return;
        }

        using var zip = ZipFile.Open(archive, ZipArchiveMode.Create);
        // A single glTF entry named after the asset, holding only a version 2.0 header.
        using var writer = new StreamWriter(zip.CreateEntry($"{asset}.gltf").Open());
        writer.Write("{\"asset\":{\"version\":\"2.0\"}}");
    }

    [Fact]
    public async Task DownloadsMissingReplacementsIntoTheCacheOnce()
    {
        var provider = _host.Resolve<IRpcReplacementProvider>();
        var tree = Guid.NewGuid();
        var broken = Guid.NewGuid();
        Publish(tree);
        Publish(broken, validArchive: false);

        var (downloaded, failed) = await provider.DownloadRpcReplacementsToCacheAsync([tree, broken]);

        Assert.Equal([tree], downloaded);
        Assert.Equal([broken], failed);
        var model = provider.GetPathToCachedAssetModel(tree)!;
        Assert.Contains("\"2.0\"", File.ReadAllText(model));

        // With the server copy deleted, the second request can only succeed from the cache, so it
        // reports the asset downloaded with no failures.
        Directory.Delete(Path.Combine(_host.Root, "Servers", "AssetDeployment", tree.ToString()), true);
        var (again, failedAgain) = await provider.DownloadRpcReplacementsToCacheAsync([tree]);
        Assert.Equal([tree], again);
        Assert.Empty(failedAgain);
        Assert.Null(provider.GetPathToCachedAssetModel(Guid.Empty));
    }

    [Fact]
    public void ReplacesAnRpcByItsMappingOrAModelOfItsCategory()
    {
        var parser = _host.Resolve<RpcParser>();

        RpcReplacement maple = parser.Get("0a6f1d3e-5c61-4b7e-9d3a-1f2b3c4d5e01");
        RpcReplacement man = parser.Get("0a6f1d3e-5c61-4b7e-9d3a-1f2b3c4d5e05");

        Assert.Equal(("acer_platanoides", RpcAssetReplacementMap.AssetReplacementIdByRpcName["acer_platanoides"]), (maple.Name, maple.Identifier));
        // An RPC with no direct mapping gets one model of its category, and the same id keeps the
        // same choice on a repeat call.
        Assert.Contains(man.Name, new[] { "woman", "childboy", "bbusinessman", "youngman" });
        Assert.Equal(man.Name, parser.Get("0a6f1d3e-5c61-4b7e-9d3a-1f2b3c4d5e05").Name);
        // An unknown id yields an empty name instead of throwing.
        Assert.Equal("", parser.Get(Guid.NewGuid().ToString()).Name);
    }
}
