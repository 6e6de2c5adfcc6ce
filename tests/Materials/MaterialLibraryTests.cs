/*
 * Runs xUnit tests of the material library view model and its helpers against a host that writes a
 * small library folder: a category list, two wood materials and one stone material. Each test gets
 * a fresh host, because xUnit builds a new instance per test and the host is disposed in Dispose.
 * Property changes that start a query are posted to the container's SynchronizationContext through
 * OnUiThreadAsync. The tests then poll until loading ends or until an expected state shows. The
 * areas covered are search and favourites filtering, a category switch during a held query, the
 * metadata cache, stored favourites, licence refusals for preview and import, restoring the
 * target's own material on close, and replacing a CAD material.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using Eltador.Cad.Materials;
using Eltador.FileSystem;
using Eltador.License.Services;
using Eltador.MaterialDeployment.Adapter;
using Eltador.MaterialDeployment.Adapter.Clients;
using Eltador.Materials.Library;
using Eltador.RendererApi;
using Eltador.ViewModels.MaterialLibrary;
using Eltador.ViewModels.Materials.Listing;
using Xunit;

namespace Eltador.ViewModels.Tests.Materials;

public sealed class MaterialLibraryTests : IDisposable
{
    /// <summary>
    /// Fixed ids let assertions compare listed ids in order; Walnut is named "Walnut oak", so a
    /// search for "oak" matches it and Oak but not Granite.
    /// </summary>
    private static readonly Guid Oak = Guid.Parse("5a1f0b8e-0000-4000-8000-000000000001");
    private static readonly Guid Walnut = Guid.Parse("5a1f0b8e-0000-4000-8000-000000000002");
    private static readonly Guid Granite = Guid.Parse("5a1f0b8e-0000-4000-8000-000000000003");

    /// <summary>
    /// Owns the container, the library folder and the CAD document that every test resolves from.
    /// </summary>
    private readonly MaterialsHost _host = new();

    public MaterialLibraryTests()
    {
        _host.WriteCategories();
        _host.WriteMaterial(Oak, "Oak", MaterialLibraryContent.Wood);
        _host.WriteMaterial(Walnut, "Walnut oak", MaterialLibraryContent.Wood);
        _host.WriteMaterial(Granite, "Granite", MaterialLibraryContent.Stone);
    }

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// Posts the change to the UI context, then waits until IsLoading is false and Materials is
    /// set; a list left over from an earlier query also satisfies this wait.
    /// </summary>
    private async Task SearchAsync(MaterialLibraryViewModel library, Action change)
    {
        await OnUiThreadAsync(change);
        await MaterialsHost.WaitUntilAsync(() => !library.IsLoading && library.Materials is not null, "the query finishes");
    }

    [Fact]
    public async Task SearchesTheLibraryAndFiltersFavourites()
    {
        using var library = _host.Resolve<MaterialLibraryViewModel>();

        // Expects Oak before Walnut, a total of 2, and the category list narrowed to the one
        // category the matches belong to, Wood.
        await SearchAsync(library, () => library.SearchTerms = "oak");

        Assert.Equal(new[] { Oak, Walnut }, library.Materials!.Select(m => m.Id));
        Assert.Equal(2, library.TotalMaterialCount);
        var category = Assert.Single(library.Categories!);
        Assert.Equal(MaterialLibraryContent.Wood, category.Id);

        // The favourite count is asserted without waiting, so setting IsFavorite on a listed row
        // updates FavoriteMaterialCount synchronously.
        library.Materials![1].IsFavorite = true;
        Assert.Equal(1, library.FavoriteMaterialCount);
        await SearchAsync(library, () => library.SearchTerms = null);
        await SearchAsync(library, () => library.SelectedCategory = MaterialLibraryViewModel.FavoriteCategoryId);
        // The earlier list is still non-null, so SearchAsync can return before the favourites
        // query replaces it; this extra wait holds until exactly the one favourite is listed.
        await MaterialsHost.WaitUntilAsync(() => library.Materials!.Count == 1, "only the favourite is listed");
        Assert.Equal(Walnut, library.Materials!.Single().Id);
    }

    [Fact]
    public async Task ListsTheNewCategorysMaterialsWhenTheCategoryChangesDuringAQuery()
    {
        using var library = _host.Resolve<MaterialLibraryViewModel>();
        // The concrete local client exposes QueryHold, a task that the test completes itself to
        // control when the server answers a query.
        var server = (LocalMaterialDeploymentClient)_host.Resolve<IMaterialDeploymentClient>();
        var held = new TaskCompletionSource();
        server.QueryHold = held.Task;

        // The Wood query starts while the hold is pending; the switch to Stone and the release of
        // the hold happen in one UI post, so the Wood answer can only arrive after Stone is
        // selected, and the list must still show Granite alone.
        await OnUiThreadAsync(() => library.SelectedCategory = MaterialLibraryContent.Wood);
        await SearchAsync(library, () =>
        {
            library.SelectedCategory = MaterialLibraryContent.Stone;
            held.SetResult();
        });

        Assert.Equal(new[] { Granite }, library.Materials!.Select(m => m.Id));
    }

    [Fact]
    public async Task LoadsNamesAndThumbnailsOnTheLoaderThreadAndServesThemFromTheCache()
    {
        var manager = _host.Resolve<MaterialLoadingOperationManager>();
        // The second argument is the material revision; it matches the revision 1 passed to
        // LoadMaterialMetaDataAsync below.
        var row = new MaterialDefinitionViewModel(Oak, 1, false, _host.Resolve<MaterialFavoritesManager>());

        var definition = await manager.LoadMaterialMetaDataAsync(Oak, 1, OperationSchedule.Queued);
        // LoadMetaData copies name and thumbnail into the row and sets its state to Loaded; all of
        // this is checked synchronously afterwards.
        row.LoadMetaData(definition, false);

        Assert.Equal("Oak", row.Name);
        Assert.Equal(16, row.Thumbnail.Width);
        Assert.Equal(LoadingState.Loaded, row.LoadingState);
        // The cache file name is the Guid in its default "D" form plus ".json", inside the
        // environment's MetaDataDirectory.
        var cacheFile = Path.Combine(_host.Resolve<MaterialEnvironment>().MetaDataDirectory, Oak + ".json");
        Assert.True(File.Exists(cacheFile));

        // The server no longer has it: the cached revision still serves, a newer one must come from the server.
        Directory.Delete(Path.Combine(_host.LibraryFolder, "materials", Oak.ToString("D")), true);
        // Revision 1 is answered from the cache even though the server folder is gone; revision 2
        // has no cached entry, so it goes to the server and fails with any exception type.
        var cached = await manager.LoadMaterialMetaDataAsync(Oak, 1, OperationSchedule.Immediately);
        Assert.Equal("Oak", cached.Name);
        await Assert.ThrowsAnyAsync<Exception>(() => manager.LoadMaterialMetaDataAsync(Oak, 2, OperationSchedule.Immediately));
    }

    [Fact]
    public void StoresFavouritesAndReadsThemBack()
    {
        var favourites = _host.Resolve<MaterialFavoritesManager>();
        // Counts FavoritesCountChanged raises; setting the same row to favourite twice must raise
        // it only once.
        int changes = 0;
        favourites.FavoritesCountChanged += (_, _) => changes++;
        var row = new MaterialDefinitionViewModel(Granite, 1, false, favourites);

        row.IsFavorite = true;
        row.IsFavorite = true;
        favourites.StoreFavorites();

        Assert.Equal(1, changes);
        // A fresh manager over the same environment, file system and logger reads what
        // StoreFavorites wrote, which proves the favourites were persisted and not only held in
        // memory.
        var reread = new MaterialFavoritesManager(_host.Resolve<MaterialEnvironment>(), _host.Resolve<IFileSystemProvider>(), _host.Resolve<ILogger>());
        Assert.Equal(new[] { Granite }, reread.GetIdentifiers());
    }

    [Fact]
    public async Task PreviewOfALibraryMaterialIsRefusedWithoutALicence()
    {
        var target = _host.CadMaterials.AddMaterial(_host.Document, "Brick", new DefaultMaterial());
        // Starting the renderer instance makes the selection try a preview; the host has no
        // licence, so the preview fails.
        _host.Container.Resolve<EltadorInstance>().Start();
        using var library = _host.Resolve<MaterialLibraryViewModel>();
        library.TargetMaterialId = new MaterialEntryId(target);
        library.TargetMaterialName = "Brick";
        Exception? error = null;
        // The handler may run off the test thread; Volatile.Read below observes its write.
        library.PreviewError += (_, e) => error = e.Exception;

        await OnUiThreadAsync(() => library.SelectedMaterial = new MaterialDefinitionViewModel(Oak, 1, false, _host.Resolve<MaterialFavoritesManager>()));

        await MaterialsHost.WaitUntilAsync(() => Volatile.Read(ref error) is not null, "the preview reports its error");
        Assert.Equal(ReplacingMaterialStates.PreviewFailed, library.ReplacingMaterialState);
        // GetBaseException unwraps any wrapping exceptions down to the licence exception raised
        // underneath.
        Assert.IsType<ChaosLicenseException>(error!.GetBaseException());
    }

    [Fact]
    public async Task ClosingTheLibraryPutsTheTargetsOwnMaterialBackIntoTheRenderer()
    {
        var target = _host.CadMaterials.AddMaterial(_host.Document, "Brick", new DefaultMaterial());
        var session = await _host.StartRenderingSessionAsync();
        // No using here: disposing the library is the step under test.
        var library = _host.Resolve<MaterialLibraryViewModel>();
        library.TargetMaterialId = new MaterialEntryId(target);
        library.TargetMaterialName = "Brick";
        await OnUiThreadAsync(() => library.SelectedMaterial = new MaterialDefinitionViewModel(Oak, 1, false, _host.Resolve<MaterialFavoritesManager>()));
        // The preview is refused for lack of a licence, but the target is still handed back to the
        // session on close.
        await MaterialsHost.WaitUntilAsync(() => library.ReplacingMaterialState == ReplacingMaterialStates.PreviewFailed, "the preview is refused");

        library.Dispose();

        await MaterialsHost.WaitUntilAsync(() => session.OverwrittenMaterials.ContainsKey(target), "the target is pushed back");
        // The session must hold the very instance that the CAD target reads back, not an equal
        // copy.
        Assert.Same(await target.ReadAsync(), session.OverwrittenMaterials[target]);
    }

    [Fact]
    public async Task ReplacesTheTargetCadMaterialWithALibraryMaterial()
    {
        var target = _host.CadMaterials.AddMaterial(_host.Document, "Brick", new DefaultMaterial());
        using var library = _host.Resolve<MaterialLibraryViewModel>();
        library.TargetMaterialId = new MaterialEntryId(target);
        library.TargetMaterialName = "Brick";

        // The renderer is not running: no preview, the selection is ready to confirm at once.
        await OnUiThreadAsync(() => library.SelectedMaterial = new MaterialDefinitionViewModel(Oak, 1, false, _host.Resolve<MaterialFavoritesManager>()));
        // Checked right after the posted change, with no wait, because without a running renderer
        // the state is set synchronously.
        Assert.Equal(ReplacingMaterialStates.ReadyToConfirm, library.ReplacingMaterialState);

        // The callback passed in is answered with true at once.
        await library.ReplaceTargetMaterialAsync(_ => Task.FromResult(true));

        Assert.Equal(ReplacingMaterialStates.Applied, library.ReplacingMaterialState);
        // The stored material's albedo is an image texture whose file lies under the library's
        // TexturePath and exists on disk.
        var stored = Assert.IsType<DefaultMaterial>(await target.ReadAsync());
        var texture = (ImageTexture)((TextureAlbedoSettings)stored.Albedo!).Texture!;
        var file = ((FilepathTextureSource)texture.ImageSource!).Filepath;
        Assert.StartsWith(library.TexturePath, file);
        Assert.True(File.Exists(file));
        // Once the replacement is applied, changing the selection throws
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => library.SelectedMaterial = null);
    }

    [Fact]
    public async Task ReplacesWithTheCurrentSelectionAfterTheRendererStoppedSinceAnEarlierPreview()
    {
        var target = _host.CadMaterials.AddMaterial(_host.Document, "Brick", new DefaultMaterial());
        await _host.StartRenderingSessionAsync();
        using var library = _host.Resolve<MaterialLibraryViewModel>();
        library.TargetMaterialId = new MaterialEntryId(target);
        library.TargetMaterialName = "Brick";
        var favourites = _host.Resolve<MaterialFavoritesManager>();
        await OnUiThreadAsync(() => library.SelectedMaterial = new MaterialDefinitionViewModel(Oak, 1, false, favourites));
        await MaterialsHost.WaitUntilAsync(() => library.ReplacingMaterialState == ReplacingMaterialStates.PreviewFailed, "the preview ends");

        // Stopping the renderer after the failed Oak preview means that selecting Walnut starts no
        // preview, so the replacement must take the current selection and not the earlier
        // previewed one.
        _host.Container.Resolve<EltadorInstance>().Stop();
        await OnUiThreadAsync(() => library.SelectedMaterial = new MaterialDefinitionViewModel(Walnut, 1, false, favourites));
        await library.ReplaceTargetMaterialAsync(_ => Task.FromResult(true));

        var stored = Assert.IsType<DefaultMaterial>(await target.ReadAsync());
        var texture = (ImageTexture)((TextureAlbedoSettings)stored.Albedo!).Texture!;
        // The expected texture file name is Walnut's name "Walnut oak" in lower case with ".png".
        Assert.Equal("walnut oak.png", Path.GetFileName(((FilepathTextureSource)texture.ImageSource!).Filepath));
    }

    [Fact]
    public async Task ImportOfALibraryMaterialIsRefusedWithoutALicence()
    {
        using var library = _host.Resolve<MaterialLibraryViewModel>();

        // The exact licence exception type is required, and the document must be left without any
        // material.
        await Assert.ThrowsAsync<ChaosLicenseException>(() => library.TryImportMaterialAsync(Oak, "Oak", _ => Task.FromResult(true)));

        Assert.Empty(await _host.CadMaterials.GetAllMaterialsAsync(_host.Document));
    }

    [Fact]
    public async Task LibraryErrorsGoToQueryError()
    {
        // Breaking the category file makes the next query fail inside the library.
        File.WriteAllText(Path.Combine(_host.LibraryFolder, "categories.json"), "{ not json");
        using var library = _host.Resolve<MaterialLibraryViewModel>();
        var failed = new TaskCompletionSource<AggregateException>();
        // TrySetResult tolerates the event being raised more than once.
        library.QueryError += (_, e) => failed.TrySetResult(e.Exception);

        // Set directly, not on the UI context; the query error is still expected to be reported.
        library.SearchTerms = "oak";

        // The five-second limit makes the test fail instead of hanging if QueryError is never
        // raised.
        var error = await failed.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.False(library.IsLoading);
        // Flatten lifts nested aggregate exceptions, so the deployment exception is found at any
        // depth.
        Assert.Contains(error.Flatten().InnerExceptions, e => e is Eltador.MaterialDeployment.MaterialDeploymentException);
    }

    /// <summary>
    /// Runs the action on the container's SynchronizationContext and returns a task that completes
    /// when the action ends or faults with the action's exception.
    /// </summary>
    private Task OnUiThreadAsync(Action action)
    {
        var done = new TaskCompletionSource();
        _host.Container.Resolve<SynchronizationContext>().Post(_ =>
        {
            try
            {
                action();
                done.SetResult();
            }
            catch (Exception e)
            {
                done.SetException(e);
            }
        }, null);
        return done.Task;
    }
}
