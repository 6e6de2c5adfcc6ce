/*
 * Covers linking Revit families to assets: the panel's groups per document, the names of linked
 * assets, and AssetPreviewProvider's names and thumbnails. Cloud assets come from a package folder
 * that WriteCloudAsset creates under the host's root with a manifest, an outline and a PNG
 * preview. A reference with no such folder is unknown to the server, and the tests check that it
 * yields no preview and no name.
 */
using Eltador.Cad.Assets;
using Eltador.ViewModels.Revit;
using Xunit;

namespace Eltador.ViewModels.Tests.Views;

/// <summary>Linking Revit families to assets, with the assets' names and previews.</summary>
public class LinkFamilyToAssetTests : IDisposable
{
    private readonly ViewsHost _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>Puts a package into the content service replacement's library (manifest and preview).</summary>
    private void WriteCloudAsset(Guid id, string name)
    {
        // One folder per package id under Servers/Cosmos/Library in the host's root.
        var folder = Path.Combine(_host.RootFolder, "Servers", "Cosmos", "Library", id.ToString());
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, Chaos.Cosmos.Client.LocalCosmosClient.ManifestFileName),
            Newtonsoft.Json.JsonConvert.SerializeObject(new Chaos.Cosmos.Client.LocalPackageManifest { Name = name, Revision = 1, Previews = ["preview.png"] }));
        File.WriteAllText(Path.Combine(folder, Chaos.Cosmos.Client.LocalCosmosClient.OutlineFileName),
            """{"Points":[[0,0,0],[1,0,0],[0,1,0]],"TriangleIndices":[0,1,2]}""");
        // A 4 by 2 bitmap, so the preview's width of 4 can be checked.
        using var bitmap = new SkiaSharp.SKBitmap(4, 2);
        using var png = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(Path.Combine(folder, "preview.png"), png.ToArray());
    }

    [Fact]
    public async Task ListsTheFamiliesOfEachDocumentWithTheNamesOfTheirLinkedAssets()
    {
        var doc = await _host.OpenAsync("Tower.rvt");
        var cadAssets = _host.Resolve<CadAssets>();
        var f1 = cadAssets.AddFamily(doc, "Oak");
        cadAssets.AddFamily(doc, "Bench");
        var tree = Guid.NewGuid();
        WriteCloudAsset(tree, "Tree");
        // Only Oak gets a link, so Bench's linked name stays null.
        await cadAssets.LinkFamilyToAssetAsync(f1, new AssetReference(AssetSourceType.Cloud, tree));

        var panel = _host.Resolve<LinkFamilyToAssetViewModel>();
        await panel.LoadAsync();

        var group = Assert.Single(panel.Groups);
        Assert.Same(doc, group.Document);
        // Families are listed in the order they were added.
        Assert.Equal(["Oak", "Bench"], group.Items.Select(i => i.Name));
        Assert.Equal(["Tree", null], group.Items.Select(i => i.LinkedAssetName));
    }

    [Fact]
    public async Task TwoFamiliesLinkedToTheSameAssetBothShowItsName()
    {
        var doc = await _host.OpenAsync("Tower.rvt");
        var cadAssets = _host.Resolve<CadAssets>();
        cadAssets.AddFamily(doc, "Oak");
        cadAssets.AddFamily(doc, "Bench");
        var tree = new AssetReference(AssetSourceType.Cloud, Guid.NewGuid());
        WriteCloudAsset(tree.Id, "Tree");
        var panel = _host.Resolve<LinkFamilyToAssetViewModel>();
        await panel.LoadAsync();

        // Both families are linked through the panel to one asset, not through the CAD.
        await panel.LinkAsync(panel.Groups.Single().Items.Single(i => i.Name == "Oak"), tree);
        await panel.LinkAsync(panel.Groups.Single().Items.Single(i => i.Name == "Bench"), tree);

        Assert.Equal(["Tree", "Tree"], panel.Groups.Single().Items.Select(i => i.LinkedAssetName));
    }

    [Fact]
    public async Task ShowsNameAndThumbnailOfALinkedAsset()
    {
        var tree = Guid.NewGuid();
        WriteCloudAsset(tree, "Tree");
        var reference = new AssetReference(AssetSourceType.Cloud, tree);

        // The result is keyed by reference, one entry per known asset.
        var previews = await _host.Resolve<AssetPreviewProvider>().TryGetPreviewAsync([reference]);

        var preview = previews[reference];
        Assert.Equal("Tree", preview.Name);
        Assert.Equal(tree, preview.Id);
        Assert.Equal(4, preview.Thumbnail.Width);
    }

    [Fact]
    public async Task AnAssetTheServerDoesNotKnowHasNoNameOrPreview()
    {
        // No package folder is written for this id.
        var reference = new AssetReference(AssetSourceType.Cloud, Guid.NewGuid());

        var previews = await _host.Resolve<AssetPreviewProvider>().TryGetPreviewAsync([reference]);
        var items = await _host.Resolve<LinkFamilyToAssetAggregator>().CreateFamilyItemsAsync(
            [new FamilyWithLinkedAsset(new Family(null!, "Oak", "1"), reference)]);

        // An unknown asset is left out of the result, so the family item has no name.
        Assert.Empty(previews);
        Assert.Null(Assert.Single(items).LinkedAssetName);
    }
}
