/*
 * Exercises the upload pages end to end on an AssetLibraryHost. Panoramas are captured through the
 * creator and sometimes rewritten through the local provider to look like older or legacy data,
 * then listed, uploaded, removed and deleted through the management view models. Web standalones
 * are uploaded through the provider or through the upload client with no account, then listed,
 * replaced and deleted. xUnit builds the class anew for each test, so every test gets its own
 * host, which Dispose releases. Lists fill asynchronously after a refresh or sign-in, so most
 * checks poll with WaitUntilAsync, and calls that need the UI thread go through HostDispatcher.
 */
using Eltador.Host;
using Eltador.ViewModels.Panorama;
using Eltador.ViewModels.Uploads;
using Eltador.ViewModels.UploadsMigration;
using Eltador.ViewModels.WebStandalone;
using Eltador.WebStandalone;
using Eltador.WebStandalone.Dto;
using Xunit;

namespace Eltador.ViewModels.Tests.AssetLibrary;

public sealed class UploadsTests : IDisposable
{
    private readonly AssetLibraryHost _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>Stores a captured panorama as the capture does and returns its file.</summary>
    private string Capture(string project = "House", float yaw = 0)
    {
        // The handler is attached before CreatePanorama and removed right after, so only the read
        // event for this capture sets file. Single() throws if that event reports any number of
        // panoramas other than one. If the event is not raised before CreatePanorama returns, file
        // stays null and the null-forgiving return hands null to the caller.
        var provider = _host.Resolve<IPanoramaProvider>();
        string? file = null;
        EventHandler<PanoramaReadEventArgs> handler = (_, e) => file = e.Panoramas.Keys.Single();
        provider.PanoramaRead += handler;
        // A 64 x 32 image is enough for a capture; only the yaw of the camera varies between
        // callers.
        _host.Resolve<IPanoramaCreator>().CreatePanorama(AssetLibraryHost.Png(64, 32), project, false, new PanoramaCameraParams { yaw = yaw });
        provider.PanoramaRead -= handler;
        return file!;
    }

    /// <summary>Rewrites a stored panorama's data (as an older program version or upload would have left it).</summary>
    private async Task ChangeStoredAsync(string file, Action<PanoramaData> change)
    {
        // The data is read through the local provider and saved back through IPanoramaProvider
        // under the same file name. This lets a test store values a fresh capture never produces,
        // such as a creation time three days back or a legacy view link.
        var data = (await _host.Resolve<ILocalPanoramaProvider>().ReadPanoramaAsync(file))!;
        change(data);
        _host.Resolve<IPanoramaProvider>().Save(file, data);
    }

    /// <summary>A web standalone uploaded the legacy way: it belongs to no account.</summary>
    private async Task<UploadResult> UploadLegacyStandaloneAsync(string project)
    {
        // The folder name includes the project, so legacy uploads of different projects get
        // separate packages, each holding a minimal index.html.
        var package = Path.Combine(_host.Root, "legacy-" + project);
        Directory.CreateDirectory(package);
        File.WriteAllText(Path.Combine(package, "index.html"), "<html></html>");
        // A UserIdentity built from an empty string stands for no account, which is what marks the
        // upload as legacy.
        return await _host.Resolve<IWebStandaloneUploadClient>().UploadAsync(
            new UploadPackageData { ProjectName = project, PackagePath = package }, new UserIdentity(string.Empty), null);
    }

    private string StandalonePackage()
    {
        // Every call uses the same export folder. CreateDirectory does nothing if the folder
        // exists and WriteAllText overwrites the file, so uploading twice in one test reuses one
        // package.
        var package = Path.Combine(_host.Root, "export");
        Directory.CreateDirectory(package);
        File.WriteAllText(Path.Combine(package, "index.html"), "<html></html>");
        return package;
    }

    [Fact]
    public async Task TheUploadPageKeepsItsProjectsAndSuggestsMigrationOnlyToASignedInUser()
    {
        // The legacy upload is made before sign-in, so the "Old house" project later carries
        // migration-ready content.
        await UploadLegacyStandaloneAsync("Old house");
        var page = _host.Resolve<UploadManagementViewModel>();

        // The duplicate "A" collapses, leaving A and B, so index 1 is B.
        page.OnProjectsChanged(["A", "B", "A"]);
        var b = page.Projects[1];
        // Changing the names keeps the existing B entry (checked with Assert.Same), drops A and
        // appends "Old house" in the given order.
        page.OnProjectsChanged(["B", "Old house"]);

        Assert.Equal(["B", "Old house"], page.Projects.Select(p => p.Name));
        Assert.Same(b, page.Projects[0]);
        // Before sign-in the page asks for a log-in and never suggests migration, even though
        // legacy content exists.
        Assert.True(page.IsLogInRequired);
        Assert.False(page.IsMigrationSuggested);

        await _host.SignInAsync();
        // The standalone page is resolved after sign-in and stays alive until the test ends, while
        // the marker is awaited.
        using var standalonePage = _host.Resolve<WebStandaloneManagementViewModel>();

        // Projects[1] is "Old house", the project with the legacy standalone. Projects[0] is "B",
        // which has none and so stays unmarked.
        await AssetLibraryHost.WaitUntilAsync(() => page.Projects[1].ContainsMigrationReadyContent, "the migration marker");
        Assert.True(page.IsMigrationSuggested);
        Assert.False(page.Projects[0].ContainsMigrationReadyContent);
        // Dismissing turns the suggestion off although the project keeps its marker.
        page.DismissMigrationSuggestion();
        Assert.False(page.IsMigrationSuggested);
    }

    [Fact]
    public async Task ListsTheCapturedPanoramasNewestFirst()
    {
        var older = Capture("Old house");
        // Moving the older capture three days back puts it second in newest-first order and into
        // the Last7Days age category.
        await ChangeStoredAsync(older, d => d.TimeOfCreation = DateTime.UtcNow.AddDays(-3));
        var newer = Capture("House");
        using var list = _host.Resolve<PanoramaManagementViewModel>();

        await list.RefreshAsync();

        await AssetLibraryHost.WaitUntilAsync(() => list.FilteredPanoramas.Count == 2, "two panoramas");
        Assert.Equal([newer, older], list.FilteredPanoramas.Select(p => p.FileName));
        // The projects are sorted here because only their set matters, not the list's order.
        Assert.Equal(["House", "Old house"], list.Projects.OrderBy(p => p));
        // The two ages are compared by their ToString values.
        Assert.Equal(PanoramaViewModel.AgeCategory.Last7Days.ToString(), list.FilteredPanoramas[1].Age.ToString());
    }

    [Fact]
    public async Task UploadsAPanoramaShowsItsLinkAndRemovesItFromTheCloudAgain()
    {
        var file = Capture();
        // Sign-in happens before the list is built, so uploading is allowed.
        await _host.SignInAsync();
        using var list = _host.Resolve<PanoramaManagementViewModel>();
        await list.RefreshAsync();
        // RefreshAsync returning does not mean the list is filled, so the test waits for the
        // single entry.
        await AssetLibraryHost.WaitUntilAsync(() => list.Panoramas.Count == 1, "the panorama");

        await _host.Resolve<HostDispatcher>().RunAsync(() => list.Panoramas[0].UploadAsync());

        await AssetLibraryHost.WaitUntilAsync(() => list.Panoramas[0].IsInCloud, "the upload");
        var uploaded = list.Panoramas[0];
        Assert.NotNull(uploaded.ViewLink);
        // The uploaded entry gains a view link and a 200 x 200 QR code.
        Assert.Equal((200, 200), (uploaded.QRCode!.Width, uploaded.QRCode.Height));
        Assert.True(uploaded.CanRemoveFromCloud());
        // The upload client must hold exactly one item after the upload.
        Assert.Single(await _host.Resolve<Eltador.Panorama.Adapter.IPanoramaUploadClient>().GetAllAsync());

        await uploaded.RemoveFromCloudAsync();

        // Removing from the cloud keeps the local entry, which is deleted separately afterwards
        // along with its file.
        await AssetLibraryHost.WaitUntilAsync(() => !list.Panoramas[0].IsInCloud, "the removal");
        Assert.Empty(await _host.Resolve<Eltador.Panorama.Adapter.IPanoramaUploadClient>().GetAllAsync());
        list.Panoramas[0].DeletePanorama();
        await AssetLibraryHost.WaitUntilAsync(() => list.Panoramas.Count == 0, "the deletion");
        Assert.False(File.Exists(file));
    }

    [Fact]
    public async Task UploadingAPanoramaNeedsASignedInAccount()
    {
        var file = Capture();
        // The view model is built straight from the factory and loaded with the stored data. No
        // list and no sign-in are involved.
        var panorama = _host.Resolve<PanoramaViewModelFactory>().GenerateViewModel(file);
        panorama.LoadData((await _host.Resolve<ILocalPanoramaProvider>().ReadPanoramaAsync(file))!);

        // With no signed-in account, UploadAsync throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(panorama.UploadAsync);

        // The failed attempt leaves neither the uploading flag nor the cloud flag set.
        Assert.False(panorama.IsUploading);
        Assert.False(panorama.IsInCloud);
    }

    [Fact]
    public async Task HidesALegacyPanoramaThatTheSignedInAccountAlreadyHolds()
    {
        var legacy = Capture("Old house");
        var current = Capture("House");
        // Giving the capture a legacy view link before uploading it to the signed-in account means
        // it exists both as legacy and in the account.
        await ChangeStoredAsync(legacy, d => d.ViewLink = "https://legacy.example/pano/1");
        await _host.SignInAsync();
        await _host.Resolve<IPanoramaProvider>().UploadAsync(legacy, null!);
        using var list = _host.Resolve<PanoramaManagementViewModel>();

        await list.RefreshAsync();

        // Panoramas holds both entries, but FilteredPanoramas shows only the current one. The
        // hidden legacy entry carries the migration indicator and has modifications disabled.
        await AssetLibraryHost.WaitUntilAsync(() => list.Panoramas.Count == 2, "both panoramas");
        Assert.Equal([current], list.FilteredPanoramas.Select(p => p.FileName));
        var hidden = list.Panoramas.Single(p => p.FileName == legacy);
        Assert.True(hidden.ShowMigrationIndicator);
        Assert.False(hidden.ModificationsEnabled);
    }

    [Fact]
    public void LoadingAPanoramaCropsTheThumbnailAndTurnsTheCameraYawIntoItsRotation()
    {
        // The file path does not have to exist, because LoadData supplies all the data.
        var panorama = _host.Resolve<PanoramaViewModelFactory>().GenerateViewModel(Path.Combine(_host.Root, "p.pano"));
        var data = new PanoramaData
        {
            ProjectName = "House",
            TimeOfCreation = DateTime.UtcNow,
            Width = 4000,
            Height = 2000,
            Camera = new PanoramaCameraParams { yaw = (float)(Math.PI / 2) },
            ThumbnailContent = AssetLibraryHost.Png(400, 200),
        };

        // The yaw is π/2 radians, which shows as a rotation of -90 degrees (checked to three
        // decimals). The 4000 x 2000 size is shown as "4000 x 2000".
        panorama.LoadData(data);

        Assert.Equal(-90, panorama.Rotation, 3);
        Assert.Equal("4000 x 2000", panorama.Resolution);
        // The 400 x 200 thumbnail comes out cropped to 207 x 152. Loading also clears
        // ThumbnailContent on the data object passed in.
        Assert.Equal((207, 152), (panorama.Thumbnail!.Width, panorama.Thumbnail.Height));
        Assert.Null(data.ThumbnailContent);
        // A creation time of now falls in the Today age category, and with no view link there is
        // no QR code.
        Assert.Equal(PanoramaViewModel.AgeCategory.Today.ToString(), panorama.Age.ToString());
        Assert.Null(panorama.QRCode);
    }

    [Fact]
    public async Task UploadsAWebStandaloneListsItAndDeletesIt()
    {
        // The project name comes from the opened document.
        var document = await _host.OpenDocumentAsync("Villa.dwg");
        await _host.SignInAsync();
        using var page = _host.Resolve<WebStandaloneManagementViewModel>();

        var result = await _host.Resolve<IWebStandaloneProvider>().UploadAsync(
            new UploadPackageData { ProjectName = document.Name, PackagePath = StandalonePackage() }, null!, CancellationToken.None);

        // The page picks up the new upload without a refresh. After RefreshAsync, the filtered
        // list holds it under the id the upload returned.
        await AssetLibraryHost.WaitUntilAsync(() => page.WebStandalones.Count == 1, "the uploaded standalone");
        Assert.Equal(document.Name, page.WebStandalones[0].ProjectName);
        await page.RefreshAsync();
        var listed = Assert.Single(page.FilteredWebStandalones);
        Assert.Equal(result.PackageId, listed.Id);
        // The listed creation time is in local time. The view link is a file URI whose local path
        // exists on disk.
        Assert.Equal(DateTimeKind.Local, listed.CreateTime.Kind);
        Assert.True(Directory.Exists(new Uri(listed.ViewLink).LocalPath));

        await _host.Resolve<HostDispatcher>().RunAsync(() => page.DeleteStandaloneAsync(listed));

        // Deleting through the dispatcher empties both the page and the upload client, with no
        // wait needed.
        Assert.Empty(page.WebStandalones);
        Assert.Empty(await _host.Resolve<IWebStandaloneUploadClient>().GetAllAsync());
    }

    [Fact]
    public async Task UploadingAWebStandaloneNeedsASignedInAccount()
    {
        // Uploading while signed out throws, and nothing reaches the upload client.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _host.Resolve<IWebStandaloneProvider>().UploadAsync(
            new UploadPackageData { ProjectName = "House", PackagePath = StandalonePackage() }, null!, CancellationToken.None));

        Assert.Empty(await _host.Resolve<IWebStandaloneUploadClient>().GetAllAsync());
    }

    [Fact]
    public async Task HidesTheWebStandalonesThatAreReadyToMigrate()
    {
        // The legacy standalone is uploaded before sign-in. The account upload after sign-in has a
        // null project name.
        var legacy = await UploadLegacyStandaloneAsync("Old house");
        await _host.SignInAsync();
        // Uploaded from a document the CAD had not named.
        await _host.Resolve<IWebStandaloneProvider>().UploadAsync(
            new UploadPackageData { ProjectName = null!, PackagePath = StandalonePackage() }, null!, CancellationToken.None);
        using var page = _host.Resolve<WebStandaloneManagementViewModel>();

        await page.RefreshAsync();

        // The test waits for both lists, because the migration data arrives separately from the
        // standalone list.
        await AssetLibraryHost.WaitUntilAsync(() => page.MigrationReadyWebStandalones.Count == 1 && page.FilteredWebStandalones.Count == 1, "the migration data");
        // Both uploads are in WebStandalones. The filtered list drops the migration-ready legacy
        // one and shows the unnamed one under the localized unknown-project name.
        Assert.Equal(2, page.WebStandalones.Count);
        Assert.Equal([Eltador.Localization.UploadManagement.UnknownProject_Name], page.FilteredWebStandalones.Select(s => s.ProjectName));
        Assert.Equal([legacy.PackageId], page.MigrationReadyWebStandalones);
    }

    [Fact]
    public async Task ReplacesAnUploadedWebStandaloneWithANewerOne()
    {
        await _host.SignInAsync();
        var provider = _host.Resolve<IWebStandaloneProvider>();
        // Two uploads are made for the same project; the package folder is shared, as
        // StandalonePackage reuses it.
        var first = await provider.UploadAsync(new UploadPackageData { ProjectName = "House", PackagePath = StandalonePackage() }, null!, CancellationToken.None);
        var second = await provider.UploadAsync(new UploadPackageData { ProjectName = "House", PackagePath = StandalonePackage() }, null!, CancellationToken.None);
        using var page = _host.Resolve<WebStandaloneManagementViewModel>();
        await page.RefreshAsync();

        // The newer upload is passed first and the one it replaces second. The result keeps the
        // first upload's id, and the second upload's entry is gone from both the page and the
        // upload client.
        var replaced = await _host.Resolve<HostDispatcher>().RunAsync(() => page.ReplaceStandaloneAsync(
            page.WebStandalones.Single(s => s.Id == second.PackageId), page.WebStandalones.Single(s => s.Id == first.PackageId)));

        Assert.Equal(first.PackageId, replaced.Id);
        Assert.Equal([replaced], page.WebStandalones);
        Assert.Equal([first.PackageId], (await _host.Resolve<IWebStandaloneUploadClient>().GetAllAsync()).Select(p => p.Id));
    }

    [Fact]
    public void CountsTheUploadsReadyToMigrateAndNamesAFailedOne()
    {
        // The data holds two panoramas (only "a" has a view link), one gallery and no standalones.
        var data = new MigrationReadyUploadData
        {
            Panoramas = [new MigrationPanoramaData { Filename = "a", Data = new PanoramaData { ViewLink = "https://legacy.example/1" } }, new MigrationPanoramaData { Filename = "b", Data = new PanoramaData() }],
            ConflictingPanoramas = [],
            EltadorAccountPanoramas = [],
            EltadorAccountGalleries = [new Eltador.Panorama.Dto.PanoramaTour()],
            Standalones = [],
            EltadorAccountStandalones = [],
        };

        // The total of 3 is 2 panoramas plus 1 gallery plus 0 standalones, and HasData is true.
        Assert.Equal((2, 1, 0, 3, true), (data.PanoramaCount, data.GalleryCount, data.StandaloneCount, data.AllMigrationItemsCount, data.HasData));
        // Only the panorama with a view link counts as a legacy online panorama.
        Assert.Equal([true, false], data.Panoramas.Select(p => p.IsLegacyOnlinePanorama));
        Assert.True(MigrationResult.Succeeded.Success);
        // A result built from panorama data is a failure; only Succeeded reports success.
        Assert.False(new MigrationResult(new PanoramaData()).Success);
        // Passing true as the last argument gives the StereoPanorama upload type.
        Assert.Equal(FailedUploadMigrationViewModel.UploadType.StereoPanorama, FailedUploadMigrationViewModel.Panorama("P", DateTime.Now, true).Type);
    }
}
