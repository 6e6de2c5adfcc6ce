/*
 * Checks the view management panel against the documents and views held by a ViewsHost, using a
 * new host for each test. OpenPanelAsync resolves the panel and waits until it lists the expected
 * number of document groups, one by default, because the groups fill asynchronously. Item looks up
 * a view by name across all groups. Tests first add views, open documents or start a renderer
 * session. They then act on the panel and check the CAD views, the view data manager, the embedded
 * data, the rendering sync or the renderer state.
 */
using Eltador.Cad.RenderingSync;
using Eltador.Cad.Views;
using Eltador.EltadorSettings;
using Eltador.Integration;
using Eltador.ViewModels.ViewManagement;
using Xunit;
using ExplicitSunPosition = Eltador.Cad.Views.ExplicitSunPosition;

namespace Eltador.ViewModels.Tests.Views;

/// <summary>The view management panel over the CAD stand-in's views.</summary>
public class ViewManagementPanelTests : IDisposable
{
    private readonly ViewsHost _host = new();

    public void Dispose() => _host.Dispose();

    private async Task<ViewManagementPanelViewModel> OpenPanelAsync(int groups = 1)
    {
        var panel = _host.Resolve<ViewManagementPanelViewModel>();
        await ViewsHost.WaitUntilAsync(() => panel.ViewsByDocument.Count == groups, $"{groups} document groups");
        return panel;
    }

    private static ViewItemViewModel Item(ViewManagementPanelViewModel panel, string name) =>
        panel.ViewsByDocument.SelectMany(g => g.Items).Single(i => i.Name == name);

    [Fact]
    public async Task ListsTheViewsGroupedByDocumentInNaturalOrderWithFavourites()
    {
        var doc = _host.ActiveDocument;
        var view2 = await _host.AddViewAsync(doc, "View 2");
        await _host.AddViewAsync(doc, "View 10");
        await _host.AddViewAsync(doc, "A");
        var annex = await _host.OpenAsync("Annex.cad");
        await _host.AddViewAsync(annex, "Roof");
        // Stores view data for View 2 so that it is the one favourite the panel lists.
        await _host.Resolve<IEltadorViewDataManager>().SaveViewDataAsync(doc, "View 2", null!, null!, true, null!);

        var panel = await OpenPanelAsync(groups: 2);
        await ViewsHost.WaitUntilAsync(() => panel.Favorites.Count == 1, "one favourite");

        // The renderer's document, Untitled, comes second, after Annex.
        Assert.Equal(["Annex", "Untitled"], panel.ViewsByDocument.Select(g => g.ProjectName));
        // Natural order compares the numbers inside names, so 2 sorts before 10; plain ordinal
        // order would put View 10 first because '1' precedes '2'.
        Assert.Equal(["A", "View 2", "View 10"], panel.ViewsByDocument.Last().Items.Select(i => i.Name));
        Assert.Same(view2, Assert.Single(panel.Favorites).View);
        // Only the views of the document the renderer shows can be edited.
        Assert.True(Item(panel, "A").EditingEnabled);
        Assert.False(Item(panel, "Roof").EditingEnabled);
        // Untitled is the document the renderer shows at the start.
        Assert.Equal("Untitled", panel.ActiveDocumentName);
    }

    [Fact]
    public async Task FollowsTheDocumentTheRendererShows()
    {
        await _host.AddViewAsync(_host.ActiveDocument, "Hall");
        var annex = await _host.OpenAsync("Annex.cad");
        await _host.AddViewAsync(annex, "Roof");
        var panel = await OpenPanelAsync(groups: 2);
        Assert.False(Item(panel, "Roof").EditingEnabled);
        var changed = new List<string?>();
        // Property names are recorded to prove that the panel raised a change for
        // ActiveDocumentName, not only that the value changed.
        panel.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        await _host.Documents.ActivateAsync(annex);

        // Activation reaches the panel asynchronously, and both groups must still be present once
        // the annex's views become editable.
        await ViewsHost.WaitUntilAsync(() => panel.ViewsByDocument.Count == 2 && Item(panel, "Roof").EditingEnabled, "the annex's views editable");
        Assert.Equal("Annex", panel.ActiveDocumentName);
        Assert.Contains(nameof(panel.ActiveDocumentName), changed);
    }

    [Fact]
    public async Task ShowsTheRendererDocumentWithoutViewsBesideAnotherDocument()
    {
        var annex = await _host.OpenAsync("Annex.cad");
        await _host.AddViewAsync(annex, "Roof");

        var panel = await OpenPanelAsync(groups: 2);

        Assert.Equal(["Annex", "Untitled"], panel.ViewsByDocument.Select(g => g.ProjectName));
        // The renderer's document gets a group even when it has no views, listed with empty items.
        Assert.Empty(panel.ViewsByDocument.Last().Items);
    }

    [Fact]
    public async Task WithoutRendererTheSelectedViewIsShownFirstWhenTheRendererStarts()
    {
        var kitchen = await _host.AddViewAsync(_host.ActiveDocument, "Kitchen");
        var panel = await OpenPanelAsync();

        // No renderer session is started here, so exporting only preselects the view for the next
        // renderer start.
        panel.SelectView(Item(panel, "Kitchen"));
        await panel.ExportSelectedViewAsync();

        Assert.Same(kitchen, _host.Resolve<CadRenderingSync>().PreselectedView);
    }

    [Fact]
    public async Task JumpsTheRunningRendererToTheSelectedView()
    {
        var sun = new ExplicitSunPosition { Azimuth = Math.PI / 2, Altitude = Math.PI / 6 };
        var kitchen = await _host.AddViewAsync(_host.ActiveDocument, "Kitchen", x: 12, sun: sun);
        // With a session running, exporting moves the renderer to the view at once.
        await _host.StartSessionAsync();
        var panel = await OpenPanelAsync();

        panel.SelectView(Item(panel, "Kitchen"));
        await panel.ExportSelectedViewAsync();

        Assert.Same(kitchen, _host.Resolve<IViewportContextProvider>().Context?.View);
        Assert.Same(kitchen, panel.ActiveView?.View);
        var eltador = _host.Resolve<Eltador.RendererApi.IEltadorInstance>();
        // The camera is read inside an API scope that is disposed at the end of the test, and
        // TryGetCameraApi must succeed for the read.
        using var scope = eltador.BeginApiScope();
        Assert.True(scope.TryGetCameraApi(out var camera));
        camera!.GetCamera(out var p);
        // The view was added with an x of 12, so the renderer camera's x position must be 12, to
        // three decimals.
        Assert.Equal(12f, p.Position.x, 3);
        // The view's sun (radians, east at 30°) reaches the renderer as its direction: x east, y up.
        var shown = _host.Resolve<Eltador.RendererApi.EltadorInstance>().State.TimeData;
        // cos(π/6) is about 0.866 along the east axis, and sin(π/6) is 0.5 upward.
        Assert.Equal(Math.Cos(Math.PI / 6), shown.sunX, 3);
        Assert.Equal(0.5, shown.sunY, 3);
    }

    [Fact]
    public async Task RenamesAFavouriteViewAndKeepsItsStoredData()
    {
        var doc = _host.ActiveDocument;
        var view = await _host.AddViewAsync(doc, "V");
        var panel = await OpenPanelAsync();
        await panel.StartEditingAsync(Item(panel, "V"));
        var edit = panel.EditingView!;

        edit.Name = "W";
        edit.IsFavorite = true;
        // Changing the name and the favourite flag marks the edit as unsaved until it is saved.
        Assert.True(edit.HasUnsavedChanges);
        // SaveViewAsync returns the failures, so an empty result means the save succeeded.
        var failed = await panel.SaveViewAsync(edit);

        Assert.Empty(failed);
        Assert.False(edit.HasUnsavedChanges);
        Assert.Equal("W", view.Name);
        var manager = _host.Resolve<IEltadorViewDataManager>();
        Assert.True(manager.IsFavoriteView(view));
        // The document holds a single stored view entry, and its serialized data carries the new
        // name.
        var entry = Assert.Single(_host.Resolve<Eltador.Cad.EmbeddedData.ICadEmbeddedData>().EltadorViews.GetAllStoredData(doc));
        Assert.Contains("\"Name\": \"W\"", entry.Data);
    }

    [Fact]
    public async Task EditingTheSunMovesTheRendererSunAndSavesItIntoTheView()
    {
        var doc = _host.ActiveDocument;
        var view = await _host.AddViewAsync(doc, "V");
        await _host.StartSessionAsync();
        var panel = await OpenPanelAsync();
        await panel.StartEditingAsync(Item(panel, "V"));
        var edit = panel.EditingView!;
        int notified = 0;
        // Counts the HasUnsavedChanges notifications raised while the sun is edited.
        edit.PropertyChanged += (_, e) => notified += e.PropertyName == nameof(edit.HasUnsavedChanges) ? 1 : 0;

        // Set on the UI thread, where the renderer's sun updates also reach the editor.
        _host.Resolve<IDispatcher>().Invoke(() =>
        {
            edit.HasSunPosition = true;
            // The editor takes degrees: 30 and 90 end up in the view as π/6 and π/2 radians.
            edit.SunAltitude = 30;
            edit.SunAzimuth = 90;
        });

        Assert.True(notified > 0);
        var eltador = _host.Resolve<Eltador.RendererApi.EltadorInstance>();
        // A sun 30° high due east has an x component of cos 30° ≈ 0.866, which is why the bound is
        // 0.8.
        Assert.True(eltador.State.TimeData.sunX > 0.8f);
        Assert.Empty(await panel.SaveViewAsync(edit));
        var sun = Assert.IsType<ExplicitSunPosition>(await view.GetSunPositionAsync());
        Assert.Equal(Math.PI / 2, sun.Azimuth, 4);
        Assert.Equal(Math.PI / 6, sun.Altitude, 4);
        Assert.True(_host.Resolve<IEltadorViewDataManager>().HasExplicitSunPosition(view));
    }

    [Fact]
    public async Task EditRejectsAnAngleOutOfRangeAndANameThatIsTaken()
    {
        var doc = _host.ActiveDocument;
        await _host.AddViewAsync(doc, "V");
        await _host.AddViewAsync(doc, "Other");
        var panel = await OpenPanelAsync();
        await panel.StartEditingAsync(Item(panel, "V"));
        var edit = panel.EditingView!;
        double pitch = edit.Pitch;

        // 95 lies outside the accepted pitch range, so the editor sets PitchError and keeps the
        // previous pitch instead of taking the new value.
        edit.Pitch = 95;
        // "other" clashes with the existing view Other, so the name comparison ignores case.
        edit.Name = "other";

        Assert.True(edit.PitchError);
        Assert.Equal(pitch, edit.Pitch);
        Assert.True(edit.HasErrors);
        Assert.NotEmpty(edit.GetErrors(nameof(edit.Name)).Cast<object>());
    }

    [Fact]
    public async Task CreatesANewViewFromTheRendererViewport()
    {
        var doc = _host.ActiveDocument;
        await _host.AddViewAsync(doc, "Eltador Views 1");
        await _host.StartSessionAsync();
        var panel = await OpenPanelAsync();

        await panel.StartEditingNewViewAsync();
        var edit = panel.EditingView!;
        Assert.True(edit.IsNew);
        // With Eltador Views 1 present, the suggested name takes the next number, 2.
        Assert.Equal("Eltador Views 2", edit.Name);
        edit.IsFavorite = true;
        await panel.CreateViewAsync(edit);

        var created = Assert.Single(doc.Views, v => v.Name == "Eltador Views 2");
        Assert.True(_host.Resolve<IEltadorViewDataManager>().IsFavoriteView(created));
        // The renderer's first sun: noon of 21 June on the equator stands 23.4° north of the zenith.
        var sun = Assert.IsType<ExplicitSunPosition>(await created.GetSunPositionAsync());
        Assert.Equal(0, sun.Azimuth, 2);
        // The stored altitude is in radians; converted to degrees it must be 90 − 23.44 = 66.56,
        // to one decimal.
        Assert.Equal(90 - 23.44, sun.Altitude * 180 / Math.PI, 1);
    }

    [Fact]
    public async Task ANewViewTheCadRefusesLeavesNoStoredData()
    {
        var doc = _host.ActiveDocument;
        await _host.StartSessionAsync();
        var panel = await OpenPanelAsync();
        await panel.StartEditingNewViewAsync();
        var edit = panel.EditingView!;
        // The sun, the name and the favourite flag are set so the test can check that none of them
        // leaves stored data when creation fails.
        edit.SunAltitude = 45;
        edit.Name = "a/b";
        edit.IsFavorite = true;

        // The CAD refuses the name a/b with an ArgumentException, which CreateViewAsync passes on
        // to the caller.
        await Assert.ThrowsAsync<ArgumentException>(() => panel.CreateViewAsync(edit));

        Assert.Empty(doc.Views);
        Assert.Empty(_host.Resolve<Eltador.Cad.EmbeddedData.ICadEmbeddedData>().EltadorViews.GetAllStoredData(doc));
        // After the failure, the panel still allows a view to be created.
        Assert.True(panel.CanCreateViewWithCurrentSettings);
    }

    [Fact]
    public async Task ExportViewGeometrySettingIsSavedOnlyWhenItChanges()
    {
        var panel = await OpenPanelAsync();
        var settings = _host.Resolve<ISettingsDataProvider>();
        bool initial = panel.ExportViewGeometryWithinSameProject;
        int raised = 0;
        panel.PropertyChanged += (_, e) => raised += e.PropertyName == nameof(panel.ExportViewGeometryWithinSameProject) ? 1 : 0;

        panel.ExportViewGeometryWithinSameProject = !initial;
        // Assigning the same value a second time has no effect: only one notification is raised,
        // and the setting holds the new value.
        panel.ExportViewGeometryWithinSameProject = !initial;

        Assert.Equal(!initial, panel.ExportViewGeometryWithinSameProject);
        Assert.Equal(!initial, settings.CurrentSettingsData.GetValue<Eltador.EltadorSettings.Setting.ExportViewGeometryWithinSameProject, bool>());
        Assert.Equal(1, raised);
    }
}
