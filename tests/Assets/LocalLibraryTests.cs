/*
 * Checks the local asset index and the local query provider, both resolved from the host container
 * after UseLocalLibrary has been called on files already written. The index lists definition
 * heads, maps ids to model file paths, and raises a per-asset event or a whole-set event when a
 * file in the folder is touched or deleted. Queries return the matching items together with total,
 * category and tag hit counts.
 */
using Eltador.ViewModels.Assets;
using Eltador.ViewModels.Assets.Local;
using Xunit;

namespace Eltador.ViewModels.Tests.Assets;

/// <summary>Indexing the local asset folder and querying local assets, through the container's singletons.</summary>
public sealed class LocalLibraryTests : IDisposable
{
    private static readonly Guid Chair = Guid.Parse("11111111-2222-3333-4444-555555555555");
    private static readonly Guid Seating = Guid.Parse("aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeeeee");

    private readonly AssetsHost _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// Writes a category file that lists only the chair under Seating, with no icon path, unlike
    /// the browser tests' fixture.
    /// </summary>
    private void WriteCategories() =>
        File.WriteAllText(Path.Combine(_host.LibraryFolder, "assetCategories.json"),
            $$"""[{"Id":"{{Seating}}","Name":"Seating","Assets":["{{Chair}}"]}]""");

    [Fact]
    public async Task IndexesTheLocalAssetFolderAndSkipsEltadorAssets()
    {
        var folder = _host.WriteLocalAsset(Chair, "Chair", Seating, ["wood"]);
        // This asset is written with revision 2 and does not appear among the heads, so only the
        // chair is indexed.
        _host.WriteLocalAsset(Guid.NewGuid(), "Shipped", revision: 2);
        _host.UseLocalLibrary();
        var index = _host.Resolve<LocalAssetIndex>();

        var heads = (await index.GetQueryableDefinitionHeadsAsync()).ToList();

        Assert.Equal(Chair, Assert.Single(heads).Key);
        Assert.Equal("Chair", heads[0].Value.Name);
        // The data path is the model file inside the chair's folder, named after its id.
        Assert.Equal(Path.Combine(folder, $"{Chair}.gltf"), await index.GetAssetDataPathAsync(Chair));
        Assert.True(index.IsActive);
    }

    [Fact]
    public async Task AnUnknownAssetIdIsNotFound()
    {
        _host.UseLocalLibrary();
        var index = _host.Resolve<LocalAssetIndex>();

        // An id missing from the index throws KeyNotFoundException instead of returning null.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => index.GetAssetDataPathAsync(Guid.NewGuid()));
    }

    [Fact]
    public async Task TouchingAnAssetRaisesAssetChangedForIt()
    {
        var folder = _host.WriteLocalAsset(Chair, "Chair");
        _host.UseLocalLibrary();
        var index = _host.Resolve<LocalAssetIndex>();
        // The heads are read once before subscribing, so the index is already built when the file
        // is touched.
        await index.GetQueryableDefinitionHeadsAsync();
        var changed = new TaskCompletionSource<AssetChangedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        index.AssetChanged += (_, e) => changed.TrySetResult(e);

        // Moving the definition's write time one minute ahead is enough to raise AssetChanged for
        // the chair; the file's content stays the same.
        File.SetLastWriteTimeUtc(Path.Combine(folder, $"{Chair}.json"), DateTime.UtcNow.AddMinutes(1));

        var args = await changed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(Chair, args.AssetId);
    }

    [Fact]
    public async Task DeletingAnAssetsDefinitionRemovesItFromTheIndex()
    {
        var folder = _host.WriteLocalAsset(Chair, "Chair");
        _host.UseLocalLibrary();
        var index = _host.Resolve<LocalAssetIndex>();
        await index.GetQueryableDefinitionHeadsAsync();
        var changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        index.AssetsChanged += (_, _) => changed.TrySetResult();

        File.Delete(Path.Combine(folder, $"{Chair}.json"));

        // Deleting the definition raises the whole-set AssetsChanged event, and the heads read
        // afterwards are empty.
        await changed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Empty(await index.GetQueryableDefinitionHeadsAsync());
    }

    [Fact]
    public async Task QueriesLocalAssetsByTextWithCategoryAndTagCounts()
    {
        _host.WriteLocalAsset(Chair, "Chair", Seating, ["wood"]);
        _host.WriteLocalAsset(Guid.NewGuid(), "Table", Seating, ["oak"]);
        WriteCategories();
        _host.UseLocalLibrary();
        var provider = _host.Resolve<IAssetComponentResolver>().ResolveAssetDefinitionQueryProvider(Eltador.Cad.Assets.AssetSourceType.Local);

        // The category argument is null, so no category filter applies; "cha" hits Chair but not
        // Table, which gives one hit in total, Seating counted once and only the chair's tag wood
        // counted.
        var result = await provider.QueryAsync(new AssetQuery("cha", null!, []));

        Assert.Equal(Chair, Assert.Single(result.ResultItems).Identifier);
        Assert.Equal(1, result.TotalHits);
        var category = Assert.Single(result.CategoryHits);
        Assert.Equal((Seating, "Seating", 1), (category.Identifier, category.Name, category.Count));
        var tag = Assert.Single(result.TagHits);
        Assert.Equal(("wood", 1), (tag.Name, tag.Count));
    }

    [Fact]
    public async Task TagFilterIsAndAndKeepsTheSelectedCategoryListed()
    {
        _host.WriteLocalAsset(Chair, "Chair", Seating, ["wood"]);
        WriteCategories();
        _host.UseLocalLibrary();
        var provider = _host.Resolve<IAssetDefinitionQueryProvider>();

        // Tags combine with AND: the chair has wood but not oak, so nothing matches, yet the
        // selected Seating category is still listed, with a count of 0.
        var result = await provider.QueryAsync(new AssetQuery(null!, "Seating", ["wood", "oak"]));

        Assert.Empty(result.ResultItems);
        var category = Assert.Single(result.CategoryHits);
        Assert.Equal(("Seating", 0), (category.Name, category.Count));
    }

    [Fact]
    public async Task AssetsWithoutAKnownCategoryAreGroupedAsUncategorizedAndUnknown()
    {
        _host.WriteLocalAsset(Chair, "Chair");
        _host.WriteLocalAsset(Guid.NewGuid(), "Lamp", Guid.NewGuid());
        _host.UseLocalLibrary();
        var provider = _host.Resolve<IAssetDefinitionQueryProvider>();

        // Neither asset is in a category file: the chair has no category and the lamp's category
        // id is unknown. Both hits carry the empty GUID, and one of the two is named with the
        // generic unknown-item text.
        var result = await provider.QueryAllAsync();

        Assert.Equal(2, result.TotalHits);
        Assert.Equal(2, result.CategoryHits.Count);
        Assert.All(result.CategoryHits, c => Assert.Equal(Guid.Empty, c.Identifier));
        Assert.Contains(result.CategoryHits, c => c.Name == Eltador.Localization.Miscellaneous.Generic_UnknownItem_Name);
    }
}
