/*
 * Drives the local asset library as two view models present it: the browser view model of the CAD
 * panel and the custom-library view model of the renderer window. CreateBrowser sets up the shared
 * fixture, one chair in the Seating category tagged wood plus a category file listing it, and only
 * then enables the local library and resolves the browser. Tests refresh the snapshot for the
 * file-system source and check its assets, categories, tags, filters and view modes, as well as
 * the reload events that folder or search changes raise. Work the view would do on the UI thread
 * goes through the host dispatcher.
 */
using Eltador.Cad.Assets;
using Eltador.EltadorSettings;
using Eltador.EltadorSettings.Setting;
using Eltador.FileSystem;
using Eltador.ViewModels.Assets;
using Eltador.ViewModels.Assets.Cosmos;
using Xunit;

namespace Eltador.ViewModels.Tests.Assets;

/// <summary>The local asset library as the CAD-side panel and the renderer window show it.</summary>
public sealed class LibraryBrowserTests : IDisposable
{
    private static readonly Guid Chair = Guid.Parse("11111111-2222-3333-4444-555555555555");
    private static readonly Guid Seating = Guid.Parse("aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeeeee");

    private readonly AssetsHost _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// Both the asset and the category file are written before UseLocalLibrary, so they are already
    /// in the folder when the library is switched on; each caller owns and disposes the returned
    /// browser.
    /// </summary>
    private AssetLibraryBrowserViewModel CreateBrowser()
    {
        _host.WriteLocalAsset(Chair, "Chair", Seating, ["wood"], description: "A chair");
        // The raw string uses doubled braces for interpolation, so single braces stay literal
        // JSON; the category lists the chair and names its icon file.
        File.WriteAllText(Path.Combine(_host.LibraryFolder, "assetCategories.json"),
            $$"""[{"Id":"{{Seating}}","Name":"Seating","IconPath":"seating.png","Assets":["{{Chair}}"]}]""");
        _host.UseLocalLibrary();
        return _host.Resolve<AssetLibraryBrowserViewModel>();
    }

    [Fact]
    public async Task BrowsesTheLocalLibraryPanel()
    {
        using var browser = CreateBrowser();

        // Refreshing the file-system source fills LocalLibrary.Snapshot; the null-forgiving reads
        // below depend on this refresh having run.
        await browser.RefreshSnapshotAsync(AssetSourceType.FileSystem);

        var snapshot = browser.LocalLibrary.Snapshot!;
        Assert.Equal(Chair, Assert.Single(snapshot.Assets).GetKnownAssetId());
        // The category count of 1 comes from the single chair that the category lists.
        Assert.Contains(snapshot.Categories, c => c.Id == Seating && c.Name == "Seating" && c.Count == 1);
        Assert.Equal("wood", Assert.Single(snapshot.Tags).Name);
        Assert.False(browser.IsLoading);
    }

    [Fact]
    public void ChangingTheLibraryFolderSavesTheSettingAndSuggestsAReload()
    {
        using var browser = CreateBrowser();
        // With the file-system source selected, setting LocalAssetsDirectory raises
        // AssetReloadSuggested once for that source and saves the path into the user profile
        // settings.
        browser.SelectedAssetSource = AssetSourceType.FileSystem;
        var suggested = new List<AssetSourceType>();
        browser.AssetReloadSuggested += (_, e) => suggested.Add(e.AssetSource);
        var other = Path.Combine(_host.RootFolder, "Other");

        browser.LocalAssetsDirectory = other;

        Assert.Equal([AssetSourceType.FileSystem], suggested);
        // TryGetValue reads the saved LocalAssetsDirectory setting; if nothing was saved, null is
        // compared instead and the assertion fails.
        Assert.Equal(other, _host.Resolve<ISettingsDataProvider>().RetrieveUserProfileSettings().TryGetValue<LocalAssetsDirectory>(out var saved) ? saved.Value : null);
    }

    [Fact]
    public async Task AnAssetExportedIntoTheFolderSuggestsAReloadThatShowsIt()
    {
        using var browser = CreateBrowser();
        browser.SelectedAssetSource = AssetSourceType.FileSystem;
        await browser.RefreshSnapshotAsync(AssetSourceType.FileSystem);
        // RunContinuationsAsynchronously keeps the awaiting test from resuming inline on the
        // thread that raises the event, and TrySetResult tolerates the event firing more than
        // once.
        var reload = new TaskCompletionSource<AssetSourceType>(TaskCreationOptions.RunContinuationsAsynchronously);
        browser.AssetReloadSuggested += (_, e) => reload.TrySetResult(e.AssetSource);

        // Writing a second asset into the folder after the refresh is what raises the reload
        // suggestion; the wait is capped at ten seconds.
        _host.WriteLocalAsset(Guid.NewGuid(), "Table", Seating);
        var source = await reload.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Refreshing with the source the event reported shows both the chair and the new table,
        // hence the count of 2.
        await browser.RefreshSnapshotAsync(source);

        Assert.Equal(AssetSourceType.FileSystem, source);
        Assert.Equal(2, browser.LocalLibrary.Snapshot!.Assets.Count);
    }

    [Fact]
    public async Task OnlyTheLocalLibraryIsRefreshed()
    {
        using var browser = CreateBrowser();

        // Only the file-system source can be refreshed here; asking for the remote source throws
        // NotSupportedException.
        await Assert.ThrowsAsync<NotSupportedException>(() => browser.RefreshSnapshotAsync(AssetSourceType.Remote));
    }

    [Fact]
    public async Task BrowsesTheCustomLibraryInTheRendererWindowAndRegistersCategoryIcons()
    {
        // The browser is created only for the files CreateBrowser writes and for its switch to the
        // local library, then disposed at once; the renderer window's view model is resolved
        // separately.
        CreateBrowser().Dispose();
        var library = _host.Resolve<CustomAssetLibraryViewModel>();

        await library.UpdateAssetsAsync(CancellationToken.None);

        Assert.Equal(Chair, Assert.Single(library.Snapshot!.Assets).GetKnownAssetId());
        // Updating the custom library also registers each category's icon with the host, keyed by
        // category id and carrying the category's English name.
        Assert.True(_host.Resolve<Eltador.Host.HostCategoryIconResources>().TryGetIcon(Seating, out var icon) && icon.CategoryEnglishName == "Seating");
    }

    [Fact]
    public async Task TypingASearchTextSuggestsAReloadThatNarrowsTheResult()
    {
        using var browser = CreateBrowser();
        _host.WriteLocalAsset(Guid.NewGuid(), "Table", Seating);
        await browser.RefreshSnapshotAsync(AssetSourceType.FileSystem);
        var reload = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        browser.AssetReloadSuggested += (_, _) => reload.TrySetResult();
        var dispatcher = _host.Resolve<Eltador.Host.HostDispatcher>();
        // The filtering area is built through the dispatcher, and the search text is later set
        // through it as well.
        var filteringArea = await dispatcher.InvokeAsync(() => new FilteringAreaLibraryViewModel(browser.LocalLibrary));

        // Setting the search text copies it into the library's FilterState and suggests a reload;
        // the narrowed result only shows after the refresh that follows.
        await dispatcher.InvokeAsync(() => filteringArea.FilterStateSearchText = "cha");
        await reload.Task.WaitAsync(TimeSpan.FromSeconds(5));
        await browser.RefreshSnapshotAsync(AssetSourceType.FileSystem);

        Assert.Equal("cha", browser.LocalLibrary.FilterState.SearchText);
        // "cha" matches Chair but not Table, so exactly one asset remains.
        Assert.Equal(Chair, Assert.Single(browser.LocalLibrary.AssetSource!).GetKnownAssetId());
    }

    [Fact]
    public async Task CheckingATagActivatesTheTagFilter()
    {
        using var browser = CreateBrowser();
        await browser.RefreshSnapshotAsync(AssetSourceType.FileSystem);

        // Tags[0] is wood, the only tag in the snapshot, and checking it turns HasActiveTags on
        // without another refresh.
        browser.LocalLibrary.FilterState.Tags[0].IsChecked = true;

        Assert.True(browser.LocalLibrary.HasActiveTags);
    }

    [Fact]
    public async Task MarksAssetsFirstSeenThisWeekAsNew()
    {
        var directories = _host.Resolve<IApplicationDirectories>();
        // Seeds the first-seen dates file with one unrelated id dated in the year 2000; the chair
        // has no entry yet, so it counts as first seen now, is marked new, and its id is then
        // written into the file.
        File.WriteAllText(Path.Combine(directories.LocalUserData, "assetVariantDates.json"),
            $$"""{"{{Guid.NewGuid()}}":"2000-01-01T00:00:00"}""");
        using var browser = CreateBrowser();

        await browser.RefreshSnapshotAsync(AssetSourceType.FileSystem);
        // The NewAssets view mode narrows AssetSource to the assets marked new, which leaves the
        // single chair tile and a count of 1.
        browser.LocalLibrary.ViewMode = AssetSnapshotView.NewAssets;

        var tile = Assert.Single(browser.LocalLibrary.AssetSource!);
        Assert.Equal(1, browser.LocalLibrary.NewVariantsCount);
        await tile.WaitForLoadAsync();
        Assert.True(tile.Value!.DefaultVariant!.IsNew);
        Assert.Contains(Chair.ToString(), File.ReadAllText(Path.Combine(directories.LocalUserData, "assetVariantDates.json")));
    }

    [Fact]
    public async Task ShowsFavoriteAssets()
    {
        using var browser = CreateBrowser();
        _host.WriteLocalAsset(Guid.NewGuid(), "Table", Seating);
        await browser.RefreshSnapshotAsync(AssetSourceType.FileSystem);

        // Favorites holds only the chair's id, so the Favorites view shows the chair and hides the
        // table.
        browser.LocalLibrary.Favorites = [Chair];
        browser.LocalLibrary.ViewMode = AssetSnapshotView.Favorites;

        Assert.Equal(Chair, Assert.Single(browser.LocalLibrary.AssetSource!).GetKnownAssetId());
    }

    [Fact]
    public async Task LoadsAnAssetTileLazily()
    {
        using var browser = CreateBrowser();
        await browser.RefreshSnapshotAsync(AssetSourceType.FileSystem);
        var tile = browser.LocalLibrary.Snapshot!.Assets[0];

        // Tiles load their value on demand, so WaitForLoadAsync has to finish before Value and
        // DefaultVariant are read.
        await tile.WaitForLoadAsync();

        var variant = tile.Value!.DefaultVariant!;
        var dispatcher = _host.Resolve<Eltador.Host.HostDispatcher>();
        // The view reads the thumbnail on the UI thread; the first read starts loading it.
        await dispatcher.InvokeAsync(() => variant.Thumbnail);
        // The thumbnail finishes loading in the background after the first read, so the test polls
        // IsThumbnailLoaded before reading it a second time; the image written for the chair is 8
        // by 4.
        await AssetsHost.WaitUntilAsync(() => variant.IsThumbnailLoaded);
        var thumbnail = await dispatcher.InvokeAsync(() => variant.Thumbnail);

        Assert.Equal((Chair, "Chair", "A chair"), (variant.VariantId, variant.Name, variant.Description));
        Assert.Equal((8, 4), (thumbnail!.Width, thumbnail.Height));
    }
}
