/*
 * Each test adds a view to a document, saves its data through the view data manager by document
 * and view name, then checks the manager's queries and the entries in the document's embedded
 * views store. The tests cover saving, removal, renaming and deleting the view, a second active
 * document, and a serializer round trip.
 */
using Eltador.Cad.Documents;
using Eltador.Cad.EmbeddedData;
using Eltador.ViewModels.EltadorViews;
using Eltador.ViewModels.ViewManagement;
using Xunit;

namespace Eltador.ViewModels.Tests.Views;

/// <summary>Per-view data stored inside the design document.</summary>
public class ViewDataStoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of this class for each test, so every test gets its own host,
    /// and Dispose releases it afterwards.
    /// </summary>
    private readonly ViewsHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task StoresFavouriteAndSunOfAViewInsideTheDocument()
    {
        CadDocument doc = _host.ActiveDocument;
        var view = await _host.AddViewAsync(doc, "Kitchen");
        var manager = _host.Resolve<IEltadorViewDataManager>();
        int changes = 0;
        // Counts change notifications; the assert below asks only for at least one, since the
        // number a single save raises is not fixed.
        manager.EltadorViewsDataChanged += (_, _) => changes++;

        var sun = new ViewSunPosition { SunMode = SunMode.VECTOR, SunX = 0, SunY = 1, SunZ = 0 };
        // The data is saved by document and view name, not by the view object; the true flag and
        // the sun are what the asserts read back.
        await manager.SaveViewDataAsync(doc, "Kitchen", null!, null!, true, sun);

        Assert.True(manager.IsFavoriteView(view));
        Assert.True(manager.HasExplicitSunPosition(view));
        Assert.True(manager.TryGetSunPosition(view, out var stored));
        Assert.Equal(1f, stored.SunY);
        Assert.True(changes >= 1);

        // The entry is JSON in the document's "EltadorViews" store: the view's name, then the parts with their type names.
        DataObject entry = Assert.Single(_host.Resolve<ICadEmbeddedData>().EltadorViews.GetAllStoredData(doc));
        // One entry holds both parts, as the Single check above shows.
        Assert.Contains("\"Name\": \"Kitchen\"", entry.Data);
        Assert.Contains("\"TypeName\": \"FavoriteState\"", entry.Data);
        Assert.Contains("\"TypeName\": \"SunPosition\"", entry.Data);
    }

    [Fact]
    public async Task RemovingTheDataOfAViewLeavesNoEntry()
    {
        CadDocument doc = _host.ActiveDocument;
        var view = await _host.AddViewAsync(doc, "Kitchen");
        var manager = _host.Resolve<IEltadorViewDataManager>();
        await manager.SaveViewDataAsync(doc, "Kitchen", null!, null!, true, null!);

        await manager.RemoveViewDataAsync(doc, "Kitchen");
        // Removing a name that has no entry is harmless.
        await manager.RemoveViewDataAsync(doc, "Nothing stored");

        // The view itself still exists; only its stored data is gone, so the favourite query falls
        // back to false.
        Assert.False(manager.IsFavoriteView(view));
        Assert.Empty(_host.Resolve<ICadEmbeddedData>().EltadorViews.GetAllStoredData(doc));
    }

    [Fact]
    public async Task StoredDataFollowsARenameOfTheView()
    {
        CadDocument doc = _host.ActiveDocument;
        var view = await _host.AddViewAsync(doc, "Kitchen");
        var manager = _host.Resolve<IEltadorViewDataManager>();
        await manager.SaveViewDataAsync(doc, "Kitchen", null!, null!, true, null!);

        // Only the name changes; the favourite check below passes only if the stored data now
        // answers for Dining.
        await view.SetAsync(new Eltador.Cad.Views.ViewProperties { Name = "Dining" });

        Assert.Equal("Dining", view.Name);
        Assert.True(manager.IsFavoriteView(view));
    }

    [Fact]
    public async Task DataOfARemovedViewIsCleanedUp()
    {
        CadDocument doc = _host.ActiveDocument;
        var view = await _host.AddViewAsync(doc, "Kitchen");
        var manager = _host.Resolve<IEltadorViewDataManager>();
        await manager.SaveViewDataAsync(doc, "Kitchen", null!, null!, true, null!);

        // The view is removed through the CAD views, not through the manager, yet its entry must
        // still disappear.
        await _host.Views.RemoveViewAsync(view);

        Assert.Empty(_host.Resolve<ICadEmbeddedData>().EltadorViews.GetAllStoredData(doc));
    }

    [Fact]
    public async Task AfterSwitchingDocumentsTheDataGoesIntoTheNewOne()
    {
        var manager = _host.Resolve<IEltadorViewDataManager>();
        CadDocument untitled = _host.ActiveDocument;
        CadDocument annex = await _host.OpenAsync("Annex.cad");
        var roof = await _host.AddViewAsync(annex, "Roof");

        // Annex is made active before the save, so the entry lands there and the untitled document
        // stays empty.
        await _host.Documents.ActivateAsync(annex);
        await manager.SaveViewDataAsync(annex, "Roof", null!, null!, true, null!);

        Assert.True(manager.IsFavoriteView(roof));
        var store = _host.Resolve<ICadEmbeddedData>().EltadorViews;
        Assert.Single(store.GetAllStoredData(annex));
        Assert.Empty(store.GetAllStoredData(untitled));
    }

    [Fact]
    public void EntryJsonReadsBackTheSameData()
    {
        var serializer = _host.Resolve<EmbeddedEltadorViewsSerializer>();
        // SunPosition is left unset here, so it must read back as null rather than as a default
        // position.
        var data = new EmbeddedData<EltadorViewData>("V", new EltadorViewData
        {
            ViewReference = new ViewReference { Name = "V" },
            FavoriteState = new FavoriteState { IsFavorite = true },
        });

        string json = serializer.Serialize(data);
        // A round trip through the same serializer: the wrapper's name and the payload both
        // survive.
        var back = serializer.Deserialize(json);

        Assert.Contains("\"Name\": \"V\"", json);
        Assert.Equal("V", back.Name);
        Assert.True(back.Payload.FavoriteState.IsFavorite);
        Assert.Equal("V", back.Payload.ViewReference.Name);
        Assert.Null(back.Payload.SunPosition);
    }
}
