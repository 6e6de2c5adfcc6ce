/*
 * Builds a CAD document with three BIM elements over four world instances: two walls sharing a
 * name and one door. It starts the rendering session on the dispatcher and checks the BIM panel's
 * grouped list, search, selection and property formatting. OpenPanelAsync is the shared setup.
 * Instances 1 to 3 belong to elements and instance 4 belongs to none, and setup waits until both
 * categories are listed. The class is in RendererUpdatesCollection, so xUnit does not run it in
 * parallel with other tests in that collection.
 */
using System.Collections.Immutable;
using Eltador.Cad.Bim;
using Eltador.Cad.ExportedWorld;
using GlmSharp;
using Eltador.Cad.FlatWorld;
using Eltador.Cad.RenderingSync;
using Eltador.ViewModels.Bim;
using Eltador.ViewModels.Renderer;
using Eltador.ViewModels.Tests.Shared;
using Xunit;

namespace Eltador.ViewModels.Tests.Collaboration;

/// <summary>Browsing and searching the BIM elements, and selecting one to show its properties.</summary>
[Collection(RendererUpdatesCollection.Name)]
public sealed class BimPanelTests : IDisposable
{
    private readonly CollaborationHost _host = new();
    /// <summary>
    /// The door sits on instance 3 and is kept as a field, so tests can compute its id and compare
    /// the selected element by reference. Its Area value is numeric, and its Mark value is filed
    /// under the "Identity" group.
    /// </summary>
    private readonly CadBimElement _door = new("D1", "Doors", [new FlatWorldContentInstanceId(3)],
        [new BimInfo("Mark", "A", BimInfoUnit.None, "Identity"), new BimInfo("Area", 2.456, BimInfoUnit.SquareMeters)]);

    public void Dispose() => _host.Dispose();

    private async Task<BimPanelViewModel> OpenPanelAsync()
    {
        var document = await _host.OpenDocumentAsync();
        // The two walls share the name "Basic Wall" on instances 1 and 2, which later show as a
        // single "Basic Wall (2)" node.
        _host.Resolve<CadRenderingSync>().SetBimElements(document,
        [
            new CadBimElement("Basic Wall", "Walls", [new FlatWorldContentInstanceId(1)], []),
            new CadBimElement("Basic Wall", "Walls", [new FlatWorldContentInstanceId(2)], []),
            _door,
        ]);
        // Four elements in the CAD world; the fourth belongs to no BIM element.
        var triangle = new FlatWorldGeometry
        {
            Faces = [new FlatWorldFace { Points = [new vec3(0, 0, 0), new vec3(1, 0, 0), new vec3(0, 1, 0)], TriangleIndices = [0, 1, 2] }],
        };
        // All four instances share the one triangle content and are shifted 2 units apart along x;
        // for example, instance 3 sits at x = 6. Each has a persistent id of the form element-i.
        var instances = Enumerable.Range(1, 4).ToImmutableDictionary(i => new FlatWorldContentInstanceId(i),
            i => new FlatWorldContentInstance { Content = new FlatWorldContentId(1), Transformation = dmat4.Translate(i * 2, 0, 0), PersistentId = [$"element-{i}"] });
        await _host.Resolve<CadRenderingSync>().SetWorldAsync(document, new FlatWorldSnapshot(instances,
            ImmutableDictionary<FlatWorldContentId, ExportedModelContent>.Empty.Add(new FlatWorldContentId(1), triangle),
            ImmutableDictionary<FlatWorldMaterialId, WorldGraphMaterial>.Empty));
        _host.Resolve<Eltador.RendererApi.EltadorInstance>().Start();
        // As the host does: the session starts and the panel opens on the UI thread, so the list is filled there.
        await _host.Dispatcher.RunAsync(() => _host.Resolve<RendererWindowViewModel>().StartCadRenderingSessionAsync(Task.CompletedTask, CancellationToken.None));
        // The panel is resolved on the dispatcher, then setup polls until the Doors and Walls
        // categories are both listed.
        var panel = _host.Dispatcher.Invoke(() => _host.Resolve<BimPanelViewModel>());
        await CollaborationHost.WaitUntilAsync(() => panel.BimGeometryList.BimElementsByCategory.Count == 2);
        return panel;
    }

    [Fact]
    public async Task ListsTheBimElementsByCategoryAndSearchesThem()
    {
        var list = (await OpenPanelAsync()).BimGeometryList;

        // Doors is listed before Walls, although the walls were given first.
        Assert.Equal(["Doors", "Walls"], list.BimElementsByCategory.Select(c => c.Name));
        var walls = list.BimElementsByCategory[1];
        Assert.True(walls.IsExpanded);
        var sameName = Assert.Single(walls.Items);
        // The two same-named walls collapse into one node with a count suffix and two children.
        // With matches present there is no list message.
        Assert.Equal("Basic Wall (2)", sameName.Name);
        Assert.Equal(2, sameName.Items.Count);
        Assert.Null(list.BimListMessage);

        // The lowercase query "door" still keeps the Doors category, holding only D1.
        _host.Dispatcher.Invoke(() => list.SearchQuery = "door");
        await CollaborationHost.WaitUntilAsync(() => list.BimElementsByCategory.Count == 1);
        Assert.Equal("D1", Assert.Single(list.BimElementsByCategory[0].Items).Name);

        _host.Dispatcher.Invoke(() => list.SearchQuery = "nothing like it");
        await CollaborationHost.WaitUntilAsync(() => list.BimElementsByCategory.Count == 0);
        // When nothing matches, the list shows the localized empty-list placeholder. An empty
        // query brings back both categories.
        Assert.Equal(Eltador.Localization.Bim.Bim_Information_EmptyListPlaceholder, list.BimListMessage);

        _host.Dispatcher.Invoke(() => list.SearchQuery = "");
        await CollaborationHost.WaitUntilAsync(() => list.BimElementsByCategory.Count == 2);
    }

    [Fact]
    public async Task SelectsAnElementAndShowsItsProperties()
    {
        var panel = await OpenPanelAsync();
        var selected = 0;
        panel.BimGeometryList.ElementSelected += (_, _) => selected++;

        // Selecting by the door's id raises ElementSelected exactly once and opens its detail.
        _host.Dispatcher.Invoke(() => panel.BimGeometryList.SetSelectedItemById(BimElement.GetId(_door)));
        await CollaborationHost.WaitUntilAsync(() => panel.BimDetail != null);

        Assert.Equal("D1", panel.BimGeometryList.SelectedBimElement!.Name);
        Assert.Equal(1, selected);
        Assert.Equal("D1", panel.BimDetail!.Name);
        // The ungrouped Area property comes first: 2.456 shows as "2.46", while the long value
        // keeps "2.456 m". The grouped Mark comes second, under the "Identity" header.
        var area = Assert.IsType<BimProperty>(panel.BimDetail.ItemSource[0]);
        Assert.Equal(("Area", "2.46"), (area.DisplayName, area.DisplayValue));
        Assert.StartsWith("2.456 m", area.LongDisplayValue);
        var group = Assert.IsType<BimGroup>(panel.BimDetail.ItemSource[1]);
        Assert.Equal(("Identity", "A"), (group.Header, Assert.Single(group.Items).DisplayValue));

        // Leaving the detail clears both the detail and the list selection.
        _host.Dispatcher.Invoke(panel.BimDetail.ExitElementDetail);
        Assert.Null(panel.BimDetail);
        Assert.Null(panel.BimGeometryList.SelectedBimElement);
    }

    [Fact]
    public async Task SelectsTheElementPickedInTheView()
    {
        var panel = await OpenPanelAsync();
        var scene = _host.Resolve<RendererWindowViewModel>().Scene!;
        // The test waits until all four instances are geometry items in the scene before picking.
        await CollaborationHost.WaitUntilAsync(() => scene.CadWorld.Items.OfType<CadGeometryItem>().Count() == 4);
        CadGeometryItem Item(int id) => scene.CadWorld.Items.OfType<CadGeometryItem>().Single(i => i.CadInstanceId == new FlatWorldContentInstanceId(id));

        // Picking instance 3 selects the door and expands its category.
        await _host.Dispatcher.RunAsync(() => panel.SelectAsync(Item(3)));
        await CollaborationHost.WaitUntilAsync(() => panel.BimDetail?.Name == "D1" && ReferenceEquals(_door, panel.BimGeometryList.SelectedBimElement?.BimElement));
        Assert.True(panel.BimGeometryList.SelectedBimElement.Parent.IsExpanded);

        // Instance 4 has no BIM element, so the selection clears but the detail shows the empty
        // element's name.
        await _host.Dispatcher.RunAsync(() => panel.SelectAsync(Item(4)));
        await CollaborationHost.WaitUntilAsync(() => panel.BimGeometryList.SelectedBimElement is null);
        Assert.Equal(BimElement.Empty.Name, panel.BimDetail!.Name);
    }

    [Theory]
    [InlineData(0.004, "< 0.01")]
    [InlineData(2.0, "2")]
    [InlineData(-1.234, "-1.23")]
    public void FormatsNumbersOfAProperty(double value, string shown)
    {
        // The cases are: 0.004 shows as "< 0.01", 2.0 drops its decimals to "2", and -1.234 rounds
        // to "-1.23".
        Assert.Equal(shown, new BimProperty("x", value, BimInfoUnit.Meters).DisplayValue);
    }

    [Theory]
    [InlineData(BimInfoUnit.Inches3, "″")]
    [InlineData(BimInfoUnit.BtuPerHourSquareFoot, "Btu/(h·ft²)")]
    public void ShowsTheUnitOfAProperty(BimInfoUnit unit, string shown)
    {
        // Each unit has its own display symbol, for example cubic inches as ″.
        Assert.Equal(shown, new BimProperty("x", 2.0, unit).DisplayUnit);
    }
}
