/*
 * Drives the site-context panel end to end through a SiteHost. ImportSceneAsync opens a scene and
 * imports the map into that scene's document through the import dialog. ImportAsync then enters
 * site-context mode and resolves the panel on the UI thread. Tests change panel state through the
 * host dispatcher and check the result in the scene, the document storage, the renderer window or
 * the panel itself. Effects that arrive asynchronously are polled with SiteHost.WaitUntilAsync
 * rather than asserted at once.
 */
using Eltador.Cad.Documents;
using Eltador.Host;
using Eltador.Progress;
using Eltador.SiteContext.DataTypes;
using Eltador.ViewModels.Renderer;
using Eltador.ViewModels.SiteContext;
using GlmSharp;
using Xunit;

namespace Eltador.ViewModels.Tests.SiteContext;

public sealed class SitePanelTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance of the class for every test, so each test gets its own host,
    /// which Dispose releases afterwards.
    /// </summary>
    private readonly SiteHost _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>Imports the shipped map around the model location, as the import dialog does, and opens the panel.</summary>
    private async Task<(EltadorScene Scene, SiteContextPanelViewModel Panel)> ImportAsync()
    {
        var scene = await ImportSceneAsync();
        // The mode switch must succeed before the panel is resolved, so a refused switch fails the
        // test here rather than in a later assertion.
        Assert.True(await _host.Resolve<IApplicationState>().TryEnterGuiModeAsync(GuiMode.SiteContext));
        var panel = await _host.OnUiAsync(() => _host.Resolve<SiteContextPanelViewModel>());
        return (scene, panel);
    }

    private async Task<EltadorScene> ImportSceneAsync()
    {
        var scene = await _host.OpenSceneAsync();
        var dialog = await _host.OnUiAsync(() => _host.Resolve<SiteContextImportDialogViewModel>());
        // The import starts only once the dialog reports that it has finished loading.
        await SiteHost.WaitUntilAsync(() => !dialog.IsLoading);
        // The import goes into the scene's own document, so the stored site context that later
        // assertions read belongs to that document.
        await dialog.ImportAsync(new ProgressInfo(), new HostDocumentAccess(scene.Document, _host.Resolve<ICadDocuments>()));
        return scene;
    }

    [Fact]
    public async Task RestoresTheStoredSiteContextWhenTheDocumentIsShownAgain()
    {
        var scene = await ImportSceneAsync();
        // The imported item count is the target that the restore is polled against later.
        int imported = scene.SiteContext.Items.Count();
        var window = _host.Resolve<RendererWindowViewModel>();
        var documents = _host.Resolve<CadDocuments>();

        var other = await _host.OpenDocumentAsync("Other.dwg");
        // Opening another document switches the renderer window's scene asynchronously, so the
        // test waits for the switch before asserting that the other document shows no site
        // elements.
        await SiteHost.WaitUntilAsync(() => window.Scene?.Document == other);
        Assert.Empty(window.Scene!.SiteContext.Items);
        await documents.ActivateAsync(scene.Document);
        // Both conditions are needed: the window may show the first document again before its
        // items are restored, and the count must match what was imported.
        await SiteHost.WaitUntilAsync(() => window.Scene?.Document == scene.Document && window.Scene.SiteContext.Items.Count() == imported);

        var restored = window.Scene!.SiteContext;
        Assert.NotNull(restored.Terrain);
        Assert.Contains(restored.Items.OfType<BuildingItem>(), b => b.Name == "[Unknown #1]");
        Assert.Contains(restored.Items.OfType<LandmarkItem>(), l => l.Name == "War Memorial");
    }

    [Fact]
    public async Task BrowsesAndSearchesTheSiteElements()
    {
        var (_, panel) = await ImportAsync();

        Assert.True(panel.IsSiteContextLoaded);
        Assert.Contains(panel.Streets, s => s.Name == "Ringstrasse");
        Assert.Contains(panel.Buildings, b => b.DisplayName == "1 - City Hall");
        Assert.Contains(panel.BuildingsGroupedByStreet, g => g.Key.Name == "Ringstrasse");
        Assert.NotNull(panel.Topography);

        // The query is set on the UI thread. Lower-case "ring" matching "Ringstrasse" shows that
        // the search ignores case, and the single street result rules out other streets such as
        // Park Lane.
        await _host.Dispatcher.InvokeAsync(() => panel.SearchQuery = "ring");
        Assert.Equal("Ringstrasse", Assert.Single(panel.StreetSearch).Name);
        // Building results are grouped by street, so the matching street appears as a group key.
        Assert.Contains(panel.BuildingSearch, g => g.Key.Name == "Ringstrasse");
    }

    [Fact]
    public async Task SelectingAnElementInThePanelSelectsItInTheScene()
    {
        var (scene, panel) = await ImportAsync();
        var cityHall = panel.Buildings.Single(b => b.DisplayName == "1 - City Hall");

        // Selection starts from the row view model. The assertions check that it reached both the
        // panel's selection list and the scene's selected items, the latter by reference to the
        // same item.
        await _host.Dispatcher.InvokeAsync(() => cityHall.IsSelected = true);

        Assert.Same(cityHall, Assert.Single(panel.Selection));
        Assert.Contains(scene.SiteContext.SelectedItems!, i => ReferenceEquals(i, cityHall.Item));
        Assert.True(panel.CanHideSelection);
    }

    [Fact]
    public async Task HidesAnElementAndSavesTheVisibilityInTheDrawing()
    {
        var (scene, panel) = await ImportAsync();
        var cityHall = panel.Buildings.Single(b => b.DisplayName == "1 - City Hall");

        // Hiding only marks the row and flags unsaved changes; the drawing's configuration changes
        // only after SaveVisibilityAsync.
        await _host.Dispatcher.InvokeAsync(() => panel.Hide(cityHall));
        Assert.True(cityHall.IsHidden);
        Assert.True(panel.HasUnsavedVisibilityChanges);
        // InvokeAsync yields the task that the lambda returns. The outer await waits for the
        // dispatcher to run the call, and the inner await waits for the save itself.
        await await _host.Dispatcher.InvokeAsync(() => panel.SaveVisibilityAsync());

        Assert.False(panel.HasUnsavedVisibilityChanges);
        Assert.True(_host.Resolve<ISiteContextStorage>().SiteContextConfiguration.TryGetStoredData(scene.Document, out var configuration));
        // Hidden elements are stored by their metadata key, not by item reference.
        Assert.Contains(cityHall.MetaDataKey, configuration!.Visibility.HiddenElements);
    }

    [Fact]
    public async Task HidesTheNativeSiteRightAfterHidingAStreet()
    {
        var (scene, panel) = await ImportAsync();
        var parkLane = panel.Streets.Single(s => s.Name == "Park Lane");

        // Both steps run in one dispatcher call, so the native-site toggle follows the street hide
        // with no other UI work in between.
        await _host.Dispatcher.InvokeAsync(() =>
        {
            panel.Hide(parkLane);
            panel.IsNativeSiteHidden = true;
        });

        // The site-context family class is hidden in the CAD world asynchronously; the text names
        // what was awaited if the wait times out.
        await SiteHost.WaitUntilAsync(() => !scene.CadWorld.FamilyClassVisibility[Eltador.RendererApi.FamilyClass.FAMILY_CLASS_SITECONTEXT], "the native site to be hidden");
    }

    [Fact]
    public async Task MovesTheSiteContextAgainstTheModelAndStoresTheTransformation()
    {
        var (scene, panel) = await ImportAsync();
        var storage = _host.Resolve<ISiteContextStorage>();
        // The transformation stored by the import is the baseline for the move.
        storage.SiteContextConfiguration.TryGetStoredData(scene.Document, out var before);

        await await _host.Dispatcher.InvokeAsync(() => panel.EnterEditModeAsync(CancellationToken.None));
        Assert.True(panel.IsEditModeEnabled);
        // Entering edit mode selects the transformation tool.
        Assert.Equal(Eltador.SiteContext.SiteContextInteractionTool.Transformation, panel.ActiveTool);

        await _host.Dispatcher.InvokeAsync(() => panel.XTranslateValue = 10);
        // Pending changes appear asynchronously after the translation value is set.
        await SiteHost.WaitUntilAsync(() => panel.HasPendingChanges);
        await await _host.Dispatcher.InvokeAsync(() => panel.ApplyChangesAsync());

        Assert.False(panel.HasPendingChanges);
        Assert.False(panel.IsEditModeEnabled);
        storage.SiteContextConfiguration.TryGetStoredData(scene.Document, out var after);
        // Column3 of the matrix holds the translation, so a stored x of 5 must read 15 after a
        // move of 10; the values are compared to three decimals.
        Assert.Equal(before!.Transformation.Column3.x + 10, after!.Transformation.Column3.x, 3);
    }

    [Fact]
    public async Task SelectsAnElementAgainAfterTheEditModeCleared()
    {
        var (_, panel) = await ImportAsync();
        var cityHall = panel.Buildings.Single(b => b.DisplayName == "1 - City Hall");
        await _host.Dispatcher.InvokeAsync(() => cityHall.IsSelected = true);

        await await _host.Dispatcher.InvokeAsync(() => panel.EnterEditModeAsync(CancellationToken.None));
        // Entering edit mode clears the selection; the test then checks that after discarding, the
        // same row can be selected again.
        Assert.Empty(panel.Selection);
        await await _host.Dispatcher.InvokeAsync(() => panel.DiscardChangesAsync());
        await _host.Dispatcher.InvokeAsync(() => cityHall.IsSelected = true);

        Assert.Same(cityHall, Assert.Single(panel.Selection));
    }

    [Fact]
    public async Task RemovesTheSiteContextFromTheDrawingAndTheScene()
    {
        var (scene, panel) = await ImportAsync();

        await await _host.Dispatcher.InvokeAsync(() => panel.RemoveSiteContextAsync());

        var storage = _host.Resolve<ISiteContextStorage>();
        // Removal clears the stored data, the stored configuration and the controller's import
        // parameters, while the panel's loaded flag drops asynchronously.
        Assert.False(storage.SiteContextData.TryGetStoredData(scene.Document, out _));
        Assert.False(storage.SiteContextConfiguration.TryGetStoredData(scene.Document, out _));
        Assert.False(_host.Resolve<ISiteContextController>().TryLoadImportParameters(out _));
        await SiteHost.WaitUntilAsync(() => !panel.IsSiteContextLoaded);
    }

    [Fact]
    public async Task RefitsTheTerrainToTheVisibleStreetsAndStoresIt()
    {
        var (scene, panel) = await ImportAsync();
        var storage = _host.Resolve<ISiteContextStorage>();
        storage.SiteContextData.TryGetStoredData(scene.Document, out var before);
        int edits = 0;
        // TerrainEdited is counted to detect when the asynchronous refit after hiding a street has
        // run.
        scene.SiteContext.TerrainEdited += (_, _) => edits++;
        var parkLane = panel.Streets.Single(s => s.Name == "Park Lane");

        await _host.Dispatcher.InvokeAsync(() => panel.Hide(parkLane));
        await SiteHost.WaitUntilAsync(() => edits > 0);
        await await _host.Dispatcher.InvokeAsync(() => panel.SaveVisibilityAsync());

        storage.SiteContextData.TryGetStoredData(scene.Document, out var after);
        // The refit changes points in place: segment and geometry counts stay equal, and at least
        // one segment's first mesh differs point by point from the stored one.
        Assert.Equal(before.TerrainSegments.Length, after.TerrainSegments.Length);
        Assert.Contains(after.TerrainSegments.Zip(before.TerrainSegments), p => !p.First.Meshes[0].Points.SequenceEqual(p.Second.Meshes[0].Points));
        Assert.Equal(before.Geometry.Length, after.Geometry.Length);
    }

    [Fact]
    public async Task StoresTheRefittedTerrainWhenOnlyTheTerrainChangedSinceTheLastSave()
    {
        var (scene, panel) = await ImportAsync();
        var storage = _host.Resolve<ISiteContextStorage>();
        storage.SiteContextData.TryGetStoredData(scene.Document, out var before);
        int edits = 0;
        scene.SiteContext.TerrainEdited += (_, _) => edits++;
        var parkLane = panel.Streets.Single(s => s.Name == "Park Lane");

        // The hidden terrain is refitted to the hidden street only when shown, after the save.
        await _host.Dispatcher.InvokeAsync(() => panel.Hide([panel.Topography!, parkLane]));
        // The first save stores the state with both the terrain and the street hidden.
        await await _host.Dispatcher.InvokeAsync(() => panel.SaveVisibilityAsync());
        await _host.Dispatcher.InvokeAsync(() => panel.Show(panel.Topography!));
        await SiteHost.WaitUntilAsync(() => edits > 0);
        // Visibility is reverted before the second save, and the assertion checks that the terrain
        // refitted during the show step is still stored by that save.
        await _host.Dispatcher.InvokeAsync(() => panel.RevertVisibility());
        await await _host.Dispatcher.InvokeAsync(() => panel.SaveVisibilityAsync());

        storage.SiteContextData.TryGetStoredData(scene.Document, out var after);
        Assert.Contains(after.TerrainSegments.Zip(before.TerrainSegments), p => !p.First.Meshes[0].Points.SequenceEqual(p.Second.Meshes[0].Points));
    }

    [Fact]
    public async Task SwitchesTheSiteElementsToPaperModelWithTheRenderingStyle()
    {
        var scene = await ImportSceneAsync();
        // No panel is opened here; the building item is checked directly in the scene.
        var building = scene.SiteContext.Items.OfType<BuildingItem>().First();
        Assert.False(building.IsPaperModelEnabled);
        var keyChanges = 0;
        // A ModelKey change notification signals that the building has reacted to the new
        // settings.
        building.PropertyChanged += (_, e) => keyChanges += e.PropertyName == "ModelKey" ? 1 : 0;

        var settings = _host.Resolve<Eltador.EltadorSettings.ISettingsDataProvider>().CurrentSettingsData;
        // Both settings are written: first the paper-model filter type, then the rendering style
        // that switches to paper model.
        settings.SetValue<Eltador.EltadorSettings.Setting.PaperModelFilterType, Eltador.ViewModels.PaperModel.PaperModelFilterType>(Eltador.ViewModels.PaperModel.PaperModelFilterType.Exclude);
        settings.SetValue<Eltador.EltadorSettings.Setting.RenderingStyle, Eltador.BasicTypes.RenderingStyle>(Eltador.BasicTypes.RenderingStyle.PaperModel);

        await SiteHost.WaitUntilAsync(() => keyChanges > 0);
        Assert.True(building.IsPaperModelEnabled);
    }

    [Fact]
    public async Task ClickingAnElementInTheViewportSelectsOnlyItAndAgainDeselectsIt()
    {
        var (scene, panel) = await ImportAsync();
        var cityHall = panel.Buildings.Single(b => b.DisplayName == "1 - City Hall");
        var library = panel.Buildings.Single(b => b.DisplayName == "10 - Library");
        // Only the left button is set in the interaction parameters, and both clicks reuse them.
        var leftClick = new Eltador.RendererApi.EltadorAPI.EntityMouseInteractionParams
        {
            ClickedMouseButtons = Eltador.RendererApi.EltadorAPI.EntityMouseInteractionMouseButton.ENTITY_MOUSE_INTERACTION_MOUSE_BUTTON_LEFT,
        };
        await _host.Dispatcher.InvokeAsync(() => cityHall.IsSelected = true);

        // An action-start left click on the library while City Hall is selected replaces the
        // selection, leaving only the library.
        await _host.Dispatcher.InvokeAsync(() => scene.SimulateMouseInteraction(library.Item, Eltador.RendererApi.EntityInteractionEventKind.ENTITY_INTERACTION_EVENT_KIND_ACTION_START, leftClick));
        await SiteHost.WaitUntilAsync(() => panel.Selection.Count == 1 && panel.Selection[0] == library);
        Assert.False(cityHall.IsSelected);

        // The same click on the library, which is now selected, deselects it and leaves the
        // selection empty.
        await _host.Dispatcher.InvokeAsync(() => scene.SimulateMouseInteraction(library.Item, Eltador.RendererApi.EntityInteractionEventKind.ENTITY_INTERACTION_EVENT_KIND_ACTION_START, leftClick));
        await SiteHost.WaitUntilAsync(() => panel.Selection.Count == 0);
    }
}
