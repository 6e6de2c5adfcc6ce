/*
 * Runs the building performance workflow on a full SiteHost: a small synthetic building is pushed
 * through CadRenderingSync, building settings are stored, and the building performance GUI mode is
 * entered. From there the tests drive room detection, the thermal comfort room panel, the section
 * tool, the dashboard, the JSON export and the analysis engine.
 * BuildingPerformanceState.Versions.World is the shared counter that tests read to see model and
 * room edits. View model work runs through the host dispatcher, and asynchronous results are
 * awaited with SiteHost.WaitUntilAsync. The class is in the renderer updates collection, and each
 * instance owns and disposes its host.
 */
using System.Collections.Immutable;
using Eltador.BuildingPerformance;
using Eltador.Cad.ExportedWorld;
using Eltador.Cad.FlatWorld;
using Eltador.Cad.RenderingSync;
using Eltador.SiteContext;
using Eltador.SiteContext.Geocoding;
using Eltador.ViewModels.BuildingPerformance;
using GlmSharp;
using Eltador.ViewModels.Tests.Shared;
using Xunit;

namespace Eltador.ViewModels.Tests.SiteContext;

[Collection(RendererUpdatesCollection.Name)]
public sealed class BuildingAnalysisTests : IDisposable
{
    /// <summary>
    /// One host per test instance; Dispose releases it.
    /// </summary>
    private readonly SiteHost _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// A horizontal 10-wide rectangle at height y spanning z0..z1, split into two triangles.
    /// Slab(0, 0, 5) and Slab(0, 5.2f, 10) lie on the ground with a 0.2 gap between them, and
    /// Slab(3, 0, 10) covers both at height 3, which gives two rooms below and one above.
    /// </summary>
    private static FlatWorldFace Slab(float y, float z0, float z1) => new()
    {
        Points = [new vec3(0, y, z0), new vec3(0, y, z1), new vec3(10, y, z1), new vec3(10, y, z0)],
        TriangleIndices = [0, 1, 2, 0, 2, 3],
    };

    /// <summary>A building of two storeys: two rooms on the ground floor, one above; with stored building settings; shown in the renderer.</summary>
    private async Task<EltadorScene> OpenBuildingAsync()
    {
        var document = await _host.OpenDocumentAsync();
        var geometry = new FlatWorldGeometry { Faces = [Slab(0, 0, 5), Slab(0, 5.2f, 10), Slab(3, 0, 10)] };
        // One instance with id 1 points to content 1, which holds the slab geometry; no materials.
        await _host.Resolve<CadRenderingSync>().SetWorldAsync(document, new FlatWorldSnapshot(
            ImmutableDictionary<FlatWorldContentInstanceId, FlatWorldContentInstance>.Empty.Add(new FlatWorldContentInstanceId(1), new FlatWorldContentInstance { Content = new FlatWorldContentId(1) }),
            ImmutableDictionary<FlatWorldContentId, ExportedModelContent>.Empty.Add(new FlatWorldContentId(1), geometry),
            ImmutableDictionary<FlatWorldMaterialId, WorldGraphMaterial>.Empty));
        // Building settings for the document (location, year, type), stored before the scene
        // opens.
        await _host.Resolve<IBuildingPerformanceStorage>().BuildingPerformanceData.StoreDataAsync(document,
            new BuildingPerformanceData(new GeoLocationAddress { GeoLocation = new GeocodingPoint(48.2, 16.37) }, 1990, null, BuildingType.Office));
        // Opens the scene on the document already opened above.
        var scene = await _host.OpenSceneAsync(reuseOpenDocument: true);
        // Every test here depends on the building performance mode, so entering it must succeed.
        Assert.True(await _host.Resolve<IApplicationState>().TryEnterGuiModeAsync(GuiMode.BuildingPerformance));
        return scene;
    }

    [Fact]
    public async Task DetectsRoomsAndNamesThemPerFloor()
    {
        await OpenBuildingAsync();
        var handler = await _host.OnUiAsync(() => _host.Resolve<RoomDetectionHandler>());

        // Detection finishes asynchronously: one building and three rooms are expected from the
        // three slabs.
        await SiteHost.WaitUntilAsync(() => handler.Buildings.Count == 1 && handler.Rooms.Count == 3);

        var floors = handler.Buildings[0].Floors.ToList();
        Assert.Equal(2, floors.Count);
        // Room names are counted within each floor: the ground floor has 01 and 02, and the upper
        // floor starts again at 01.
        Assert.Equal(["01", "02"], floors[0].Rooms.Select(r => r.Name).Order());
        Assert.Equal("01", Assert.Single(floors[1].Rooms).Name);
        // No room has a type yet, so thermal comfort is not valid.
        Assert.False(handler.HasValidThermalComfort);
    }

    /// <summary>
    /// A flat rectangle on the ground spanning x0..x1 and z0..z1. It is used to add separate
    /// buildings next to the first.
    /// </summary>
    private static FlatWorldFace Plate(float x0, float x1, float z0, float z1) => new()
    {
        Points = [new vec3(x0, 0, z0), new vec3(x0, 0, z1), new vec3(x1, 0, z1), new vec3(x1, 0, z0)],
        TriangleIndices = [0, 1, 2, 0, 2, 3],
    };

    /// <summary>The CAD hands over a changed model, and the rooms are detected again.</summary>
    private async Task DetectInAsync(params FlatWorldFace[] faces)
    {
        // The world version is read before the change, so the wait below can tell when the new
        // model has arrived.
        var state = _host.Resolve<BuildingPerformanceState>();
        int world = state.Versions.World;
        // The instance and content ids come from the face count; five faces, for example, give id
        // 5.
        await _host.Resolve<CadRenderingSync>().SetWorldAsync(_host.Resolve<Eltador.Cad.Documents.ICadDocuments>().ActiveDocument!, new FlatWorldSnapshot(
            ImmutableDictionary<FlatWorldContentInstanceId, FlatWorldContentInstance>.Empty.Add(new FlatWorldContentInstanceId(faces.Length), new FlatWorldContentInstance { Content = new FlatWorldContentId(faces.Length) }),
            ImmutableDictionary<FlatWorldContentId, ExportedModelContent>.Empty.Add(new FlatWorldContentId(faces.Length), new FlatWorldGeometry { Faces = [.. faces] }),
            ImmutableDictionary<FlatWorldMaterialId, WorldGraphMaterial>.Empty));
        // Detection must not run before the renderer holds the changed model, or it would find the
        // old rooms.
        await SiteHost.WaitUntilAsync(() => state.Versions.World > world, "the changed model in the renderer");
        await _host.Resolve<IBuildingPerformanceEngine>().DetectAsync();
    }

    [Fact]
    public async Task ShowsTheBuildingsInTheirNewOrderAfterTheModelChanged()
    {
        await OpenBuildingAsync();
        var handler = await _host.OnUiAsync(() => _host.Resolve<RoomDetectionHandler>());
        await SiteHost.WaitUntilAsync(() => handler.Buildings.Count == 1);
        // The original building at x 0..10 plus two ground plates at x 20..30 and x 40..50 make
        // three separate buildings.
        FlatWorldFace[] threeBuildings = [Slab(0, 0, 5), Slab(0, 5.2f, 10), Slab(3, 0, 10), Plate(20, 30, 0, 10), Plate(40, 50, 0, 10)];
        await DetectInAsync(threeBuildings);
        // The building order after the first change, used as the reference below.
        var ids = handler.Buildings.Select(b => b.Building.Id).ToList();
        Assert.Equal(3, ids.Count);

        // The second and third buildings grow westwards past the first one, so the first one is now the last.
        await DetectInAsync([.. threeBuildings, Plate(20, 30, 10, 20), Plate(-20, 30, 20, 30), Plate(40, 50, -10, 0), Plate(-10, 50, -20, -10)]);

        Assert.Equal([ids[1], ids[2], ids[0]], handler.Buildings.Select(b => b.Building.Id));
    }

    private async Task<ThermalComfortPanelViewModel> OpenRoomPanelAsync()
    {
        await OpenBuildingAsync();
        var panel = await _host.OnUiAsync(() => _host.Resolve<ThermalComfortPanelViewModel>());
        // The panel lists rooms only after detection, so it waits for all three.
        await SiteHost.WaitUntilAsync(() => panel.RoomsData.Count() == 3);
        return panel;
    }

    [Fact]
    public async Task AssignsARoomTypeToAllSelectedRoomsAndRunsTheAnalysis()
    {
        var panel = await OpenRoomPanelAsync();
        var state = _host.Resolve<BuildingPerformanceState>();
        int world = state.Versions.World;

        // Selecting, typing and assigning run in one dispatcher call, the way the UI would do
        // them.
        await _host.Dispatcher.InvokeAsync(() =>
        {
            panel.SelectDeselectAllRooms = true;
            panel.BulkRoomType = RoomType.OpenPlanOffice;
            panel.AssignRoomTypeCommand.Execute(null);
        });

        Assert.True(panel.AllRoomTypesAssigned);
        Assert.All(panel.RoomsData, r => Assert.Equal(RoomType.OpenPlanOffice, r.Type));
        // The bulk type is reset after it is assigned.
        Assert.Null(panel.BulkRoomType);
        // Assigning one type to all three rooms raises the world version by exactly one.
        Assert.Equal(world + 1, state.Versions.World);

        // Once every room has a type, the analysis can start.
        Assert.True(await _host.Dispatcher.InvokeAsync(() => panel.AnalyzeCommand.CanExecute(null)));
        await _host.Dispatcher.InvokeAsync(() => panel.AnalyzeCommand.Execute(null));
        await SiteHost.WaitUntilAsync(() => panel.AnalysisResultState == AnalysisResultState.Valid && _host.Resolve<IBuildingPerformanceEngine>().LastResult != null);

        var engine = _host.Resolve<IBuildingPerformanceEngine>();
        Assert.Equal(3, engine.LastResult!.Value.Rooms.Length);
        Assert.True(engine.LastResult!.Value.World.EnergyUseIntensity.Value > 0);
        // The stored analysis carries the current analysis version, so it counts as up to date.
        Assert.Equal(state.Versions.Analysis, state.Analysis!.Value.Version);
    }

    [Fact]
    public async Task FiltersRoomsByTextAndTypeAndFlagsAnEmptyName()
    {
        var panel = await OpenRoomPanelAsync();

        // 01 matches one room on each floor, so two rooms show and the list counts as filtered.
        await _host.Dispatcher.InvokeAsync(() => panel.MainFilter = "01");
        Assert.Equal(2, panel.RoomsData.Count());
        Assert.True(panel.IsFiltered);

        await _host.Dispatcher.InvokeAsync(() =>
        {
            panel.MainFilter = "";
            // Clearing the text and checking the entry for rooms without a type shows all three
            // untyped rooms.
            panel.RoomTypes.Single(t => t.RoomType == null).IsChecked = true;
        });
        Assert.Equal(3, panel.RoomsData.Count());

        var room = panel.RoomsData.First();
        // An empty name fails validation, and the error is reported for the Name property.
        await _host.Dispatcher.InvokeAsync(() => room.Name = "");
        Assert.True(room.HasErrors);
        Assert.Contains(Eltador.Localization.BuildingPerformance.ThermalComfort_Error_InvalidRoomIdFormat, room.GetErrors("Name").Cast<string>());
    }

    [Fact]
    public async Task TheSectionToolCutsTheModelAtTheChosenFloorAndFiltersItsRooms()
    {
        var panel = await OpenRoomPanelAsync();
        var scene = _host.Resolve<EltadorScene>();
        var sectionTool = await _host.OnUiAsync(() => _host.Resolve<SectionToolWindowViewModel>());
        // The section tool picks its building asynchronously.
        await SiteHost.WaitUntilAsync(() => sectionTool.SelectedBuilding != null);
        // The last floor is the upper one, which holds a single room.
        var upperFloor = sectionTool.RoomHandler.Buildings[0].Floors.Last();

        await _host.Dispatcher.InvokeAsync(() => sectionTool.SelectedFloor = upperFloor);

        // Choosing the floor adds the section plane (0, 1, 0, 4) and narrows the panel to that
        // floor's one room.
        Assert.Contains(new vec4(0, 1, 0, 4), scene.SectionPlanes);
        Assert.Equal("01", Assert.Single(panel.RoomsData).Name);
        await _host.Dispatcher.InvokeAsync(() => sectionTool.SelectedFloor = null);
        // Clearing the floor removes its section plane again.
        Assert.DoesNotContain(new vec4(0, 1, 0, 4), scene.SectionPlanes);
    }

    [Fact]
    public async Task TheSectionPlaneGoesAwayWithTheFloorAfterAnotherPlaneWasAdded()
    {
        await OpenRoomPanelAsync();
        var scene = _host.Resolve<EltadorScene>();
        var sectionTool = await _host.OnUiAsync(() => _host.Resolve<SectionToolWindowViewModel>());
        await SiteHost.WaitUntilAsync(() => sectionTool.SelectedBuilding != null);
        // A plane the section tool did not add.
        var other = new vec4(1, 0, 0, 2);

        await _host.Dispatcher.InvokeAsync(() => sectionTool.SelectedFloor = sectionTool.RoomHandler.Buildings[0].Floors.Last());
        // A new plane list is built with the other plane and assigned to the scene.
        await _host.Dispatcher.InvokeAsync(() => scene.SectionPlanes = scene.SectionPlanes.Add(other));
        await _host.Dispatcher.InvokeAsync(() => sectionTool.SelectedFloor = null);

        // Clearing the floor removes only the floor's plane and keeps the one added by hand.
        Assert.DoesNotContain(new vec4(0, 1, 0, 4), scene.SectionPlanes);
        Assert.Contains(other, scene.SectionPlanes);
    }

    /// <summary>Rooms typed and analysed through the room panel, as the user does.</summary>
    private async Task<AnalysisResult> AnalyseAsync()
    {
        var panel = await OpenRoomPanelAsync();
        // Assigning the type and starting the analysis run in one dispatcher call. AnalyzeCommand
        // follows the assignment so every room already has a type.
        await _host.Dispatcher.InvokeAsync(() =>
        {
            panel.SelectDeselectAllRooms = true;
            panel.BulkRoomType = RoomType.OpenPlanOffice;
            panel.AssignRoomTypeCommand.Execute(null);
            panel.AnalyzeCommand.Execute(null);
        });
        // Waits for both the panel state and the engine's result. The engine result is what gets
        // returned.
        await SiteHost.WaitUntilAsync(() => panel.AnalysisResultState == AnalysisResultState.Valid && _host.Resolve<IBuildingPerformanceEngine>().LastResult != null);
        return _host.Resolve<IBuildingPerformanceEngine>().LastResult!.Value;
    }

    [Fact]
    public async Task TheDashboardShowsTheResultAndColoursRoomsByEnergyType()
    {
        var result = await AnalyseAsync();
        var dashboard = await _host.OnUiAsync(() => _host.Resolve<DashboardViewModel>());

        // The dashboard shows the engine's energy use intensity and heating peak unchanged.
        Assert.Equal(result.World.EnergyUseIntensity.Value, dashboard.EnergyUseIntensity);
        Assert.Equal(result.World.HeatingPeak, dashboard.HeatPeak);
        // The energy use percentage is a fraction between 0 and 1.
        Assert.InRange(dashboard.EnergyUsePercentage, 0, 1);
        Assert.NotEmpty(dashboard.EnergyEndUse);

        await _host.Dispatcher.InvokeAsync(() =>
        {
            // Enabling visualization and picking an energy type hands all three rooms to the
            // renderer state.
            dashboard.Visualizator.EnableVisualization();
            dashboard.Visualizator.ActiveEnergyType = RoomEnergyType.AnnualHeatingEnergy;
        });

        Assert.True(_host.Resolve<BuildingPerformanceState>().IsVisualizationEnabled);
        Assert.Equal(3, _host.Resolve<Eltador.RendererApi.EltadorInstance>().State.Rooms.Count);
        await _host.Dispatcher.InvokeAsync(() => dashboard.Visualizator.DisableVisualization());
        Assert.False(_host.Resolve<BuildingPerformanceState>().IsVisualizationEnabled);
    }

    [Fact]
    public async Task TheDashboardShowsTheProgressWhileTheAnalysisRunsAndClearsItAtTheEnd()
    {
        var panel = await OpenRoomPanelAsync();
        var dashboard = await _host.OnUiAsync(() => _host.Resolve<DashboardViewModel>());
        var shown = new List<double?>();
        // Records every Progress value. The lock is there because the handler and the assertions
        // may run on different threads.
        dashboard.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(dashboard.Progress)) lock (shown) shown.Add(dashboard.Progress); };

        await _host.Dispatcher.InvokeAsync(() =>
        {
            panel.SelectDeselectAllRooms = true;
            panel.BulkRoomType = RoomType.OpenPlanOffice;
            panel.AssignRoomTypeCommand.Execute(null);
            panel.AnalyzeCommand.Execute(null);
        });
        // The dashboard turns active once the result is shown.
        await SiteHost.WaitUntilAsync(() => dashboard.IsActive, "the result on the dashboard");

        // At least one progress value above zero was seen during the run, and Progress is back to
        // null at the end.
        lock (shown) Assert.Contains(shown, p => p > 0);
        Assert.Null(dashboard.Progress);
    }

    [Fact]
    public async Task ExportsTheLastAnalysisToJsonForDevelopers()
    {
        var serializer = _host.Resolve<ImpactRoomDataSerializer>();
        var result = await AnalyseAsync();
        var file = Path.Combine(_host.RootFolder, "impact.json");

        await serializer.SaveLatestAnalysisAsync(file);

        using var json = System.Text.Json.JsonDocument.Parse(File.ReadAllText(file));
        Assert.Equal(result.Rooms.Length, json.RootElement.GetProperty("Rooms").GetArrayLength());
        // The export holds one entry per analysed room and a fixed list of 20 colours.
        Assert.Equal(20, json.RootElement.GetProperty("Colors").GetArrayLength());
        var ids = json.RootElement.GetProperty("Rooms").EnumerateArray().Select(r => r.GetProperty("PerformanceId").GetInt32()).ToList();
        // Every room's PerformanceId lies between 0 and 4.
        Assert.All(ids, id => Assert.InRange(id, 0, 4));
    }

    [Fact]
    public async Task ExportsTheRoomsLeftAfterTheModelLostARoomWithTheirOwnGeometry()
    {
        var serializer = _host.Resolve<ImpactRoomDataSerializer>();
        await AnalyseAsync();
        // The first ground slab is dropped and detection runs again, so fewer rooms exist than
        // were analysed.
        await DetectInAsync(Slab(0, 5.2f, 10), Slab(3, 0, 10));
        var detection = _host.Resolve<IBuildingPerformanceEngine>().LastRoomDetection!.Value;
        var file = Path.Combine(_host.RootFolder, "impact.json");

        await serializer.SaveLatestAnalysisAsync(file);

        using var json = System.Text.Json.JsonDocument.Parse(File.ReadAllText(file));
        var translations = json.RootElement.GetProperty("Rooms").EnumerateArray()
            .Select(r => r.GetProperty("Transform").GetProperty("Translation").EnumerateArray().Select(v => v.GetSingle()).ToArray());
        // The exported transforms match the geometry of the rooms from the latest detection, room
        // by room in order.
        Assert.Equal(detection.Rooms.Select(r => r.Geometry.Transform.Translation.ToArray()), translations);
    }

    [Fact]
    public async Task APanelOpenedOnAnEarlierResultShowsItOutdatedAfterARoomTypeChange()
    {
        await AnalyseAsync();
        var panel = await _host.OnUiAsync(() => _host.Resolve<ThermalComfortPanelViewModel>());
        Assert.Equal(AnalysisResultState.Valid, panel.AnalysisResultState);

        // Changing one room's type after the analysis makes the shown result Invalid.
        await _host.Dispatcher.InvokeAsync(() => panel.RoomsData.First().Type = RoomType.AtriumOrLobby);

        Assert.Equal(AnalysisResultState.Invalid, await _host.Dispatcher.InvokeAsync(() => panel.AnalysisResultState));
    }

    [Fact]
    public async Task AnAnalysisRunsAgainOnlyAfterTheSettingsOrTheWorldChanged()
    {
        await AnalyseAsync();
        var engine = _host.Resolve<IBuildingPerformanceEngine>();
        var state = _host.Resolve<BuildingPerformanceState>();
        Assert.True(_host.Resolve<BuildingPerformanceSettingsViewModel>().TryGetSettings(out var settings));
        int started = 0;
        engine.AnalysisStarted += (_, _) => started++;

        // Nothing changed since the last analysis, so PerformAnalysisAsync starts no run.
        Assert.True(engine.IsLatestVersion);
        await engine.PerformAnalysisAsync(settings!);
        Assert.Equal(0, started);

        // Marking the settings as changed makes the engine out of date, so exactly one run starts
        // and the engine is current again.
        state.OnSettingsChanged();
        Assert.False(engine.IsLatestVersion);
        await engine.PerformAnalysisAsync(settings!);
        Assert.Equal(1, started);
        Assert.True(engine.IsLatestVersion);
    }

    [Fact]
    public async Task FocusesTheCameraOnARoom()
    {
        var panel = await OpenRoomPanelAsync();
        var renderer = _host.Resolve<Eltador.RendererApi.EltadorInstance>().State;
        var before = renderer.Camera;

        // Focusing on a room moves the camera and uses the transition flag shown below.
        await panel.FocusCameraOnRoomsAsync([panel.RoomsData.First().Room]);

        Assert.NotEqual(before, renderer.Camera);
        Assert.Equal(Eltador.RendererApi.CameraTransitionFlags.DisallowAnimationWithViewChange, renderer.LastCameraTransition);
    }

    [Fact]
    public async Task AnEditedRoomKeepsItsNameAndTypeInTheNextDetection()
    {
        var panel = await OpenRoomPanelAsync();
        var state = _host.Resolve<BuildingPerformanceState>();
        var room = panel.RoomsData.First();
        int world = state.Versions.World;

        await _host.Dispatcher.InvokeAsync(() =>
        {
            // Both edits run in one dispatcher call and raise the world version by one.
            room.Name = "Reception";
            room.Type = RoomType.AtriumOrLobby;
        });
        Assert.Equal(world + 1, state.Versions.World);

        // The next detection keeps the edited room's name and type under the same room id.
        var detection = await _host.Resolve<IBuildingPerformanceEngine>().DetectAsync();

        var detected = detection.Rooms.Single(r => r.Id == room.Room.Id);
        Assert.Equal("Reception", detected.Name);
        Assert.Equal(RoomType.AtriumOrLobby, detected.Type);
    }
}
