/*
 * Checks how a scene follows CAD world snapshots: item and light counts, pausing and resuming live
 * updates, saving and restoring state, category visibility, mirrored billboards, light override
 * keys and BIM hover. Snapshot builds worlds from shared static instances, so an unchanged element
 * is the same object in every snapshot. Some tests drive a scene built by CreateScene directly
 * through UpdateCadWorldAsync. Others start a rendering session, push the world through
 * CadRenderingSync and poll the resolved scene until it catches up.
 */
using System.Collections.Immutable;
using Eltador.Cad.Documents;
using Eltador.Cad.ExportedWorld;
using Eltador.Cad.FlatWorld;
using Eltador.Host;
using Eltador.RendererApi;
using Eltador.ViewModels.Renderer;
using Eltador.ViewModels.WorldTransfer;
using GlmSharp;
using Eltador.ViewModels.Tests.Shared;
using Xunit;

namespace Eltador.ViewModels.Tests.Settings;

/// <summary>
/// xUnit runs the classes of one collection one after another, never in parallel.
/// </summary>
[Collection(RendererUpdatesCollection.Name)]
public class CadWorldTests : ContainerTestBase
{
    /// <summary>
    /// One triangle face, used as content id 1 by every wall.
    /// </summary>
    private static readonly FlatWorldGeometry Triangle = new()
    {
        Faces = [new FlatWorldFace { Points = [new vec3(0, 0, 0), new vec3(1, 0, 0), new vec3(0, 1, 0)], TriangleIndices = [0, 1, 2] }],
    };

    private static readonly ExportedPointLight Lamp = new() { Intensity = 100, Color = new vec3(1, 1, 1) };
    private static readonly FlatWorldContentInstance LampInstance = new() { Content = new FlatWorldContentId(2), PersistentId = ["lamp"] };

    /// <summary>
    /// Three walls of the same content, 2 units apart on x, each with its own persistent id.
    /// </summary>
    private static readonly FlatWorldContentInstance[] Walls = Enumerable.Range(0, 3)
        .Select(i => new FlatWorldContentInstance
        {
            Content = new FlatWorldContentId(1),
            Transformation = dmat4.Translate(i * 2, 0, 0),
            PersistentId = [$"wall-{i}"],
        })
        .ToArray();

    /// <summary>
    /// Takes 0 to 3 walls, given instance ids 1 to n; with the light, content 2 is placed as
    /// instance 100. For example, Snapshot(2, true) gives 3 items, one of them a light.
    /// </summary>
    private static FlatWorldSnapshot Snapshot(int geometryInstances, bool withLight = false)
    {
        var instances = ImmutableDictionary.CreateBuilder<FlatWorldContentInstanceId, FlatWorldContentInstance>();
        var contents = ImmutableDictionary.CreateBuilder<FlatWorldContentId, ExportedModelContent>();
        contents[new FlatWorldContentId(1)] = Triangle;
        for (var i = 0; i < geometryInstances; i++)
        {
            // The CAD hands over the same instance for an unchanged element.
            instances[new FlatWorldContentInstanceId(i + 1)] = Walls[i];
        }
        if (withLight)
        {
            contents[new FlatWorldContentId(2)] = Lamp;
            instances[new FlatWorldContentInstanceId(100)] = LampInstance;
        }
        return new FlatWorldSnapshot(instances.ToImmutable(), contents.ToImmutable(),
            ImmutableDictionary<FlatWorldMaterialId, WorldGraphMaterial>.Empty);
    }

    private EltadorScene CreateScene()
    {
        var document = Resolve<ICadDocuments>().ActiveDocument!;
        // The factory delegate takes the renderer instance, an already completed task and the
        // active document.
        return Resolve<EltadorSceneFactory>()(Resolve<IEltadorInstance>(), Task.CompletedTask, document);
    }

    [Fact]
    public async Task KeepsTheSceneInStepWithTheCadWorld()
    {
        var scene = CreateScene();
        var first = new FlatWorldHandle(Snapshot(3, withLight: true));

        // The override flag applies the world even if live updates are paused; the result is 3
        // walls plus the lamp, so 4 items and one light.
        await scene.UpdateCadWorldAsync(first, overrideLiveUpdatesState: true);

        Assert.Same(first, scene.FlatWorldHandle);
        Assert.Equal(4, scene.CadWorld.Items.Count);
        Assert.Single(scene.CadWorld.LightItems);

        // The second handle is linked to the first; the world then shrinks to one wall, and the
        // removed walls and lamp must leave the scene.
        var second = new FlatWorldHandle(Snapshot(1), first);
        await scene.UpdateCadWorldAsync(second, overrideLiveUpdatesState: true);

        Assert.Single(scene.CadWorld.Items);
        Assert.Empty(scene.CadWorld.LightItems);
    }

    [Fact]
    public async Task ADesignChangeInTheCadReachesTheRenderedScene()
    {
        await StartRenderingSessionAsync();
        var document = Resolve<ICadDocuments>().ActiveDocument!;

        await Resolve<Eltador.Cad.RenderingSync.CadRenderingSync>().SetWorldAsync(document, Snapshot(2, withLight: true));

        var scene = Resolve<EltadorScene>();
        // Polls for up to about 2 seconds (200 × 10 ms) until the synced world shows 2 walls and
        // the lamp.
        for (var i = 0; i < 200 && scene.CadWorld.Items.Count != 3; i++)
        {
            await Task.Delay(10);
        }
        Assert.Equal(3, scene.CadWorld.Items.Count);
        Assert.Single(scene.CadWorld.LightItems);
    }

    [Fact]
    public async Task HoldsCadUpdatesWhileLiveUpdatesArePausedAndAppliesTheNewest()
    {
        var scene = CreateScene();
        var liveUpdates = (HostLiveUpdatesState)Resolve<ILiveUpdatesState>();
        liveUpdates.AreLiveUpdatesRequested = false;
        var first = new FlatWorldHandle(Snapshot(1));
        var second = new FlatWorldHandle(Snapshot(2), first);

        // Without the override both updates are held while live updates are paused, so nothing is
        // shown yet.
        await scene.UpdateCadWorldAsync(first, overrideLiveUpdatesState: false);
        await scene.UpdateCadWorldAsync(second, overrideLiveUpdatesState: false);
        Assert.Empty(scene.CadWorld.Items);

        liveUpdates.AreLiveUpdatesRequested = true;

        // After resuming, only the newest held handle must be applied; this polls up to about 1
        // second.
        for (var i = 0; i < 100 && scene.FlatWorldHandle != second; i++)
        {
            await Task.Delay(10);
        }
        Assert.Same(second, scene.FlatWorldHandle);
        Assert.Equal(2, scene.CadWorld.Items.Count);
    }

    [Fact]
    public async Task ShowsTheCurrentWorldAfterResumingWhenTheCadWentBackToTheShownState()
    {
        var scene = CreateScene();
        var liveUpdates = (HostLiveUpdatesState)Resolve<ILiveUpdatesState>();
        var shown = new FlatWorldHandle(Snapshot(1));
        await scene.UpdateCadWorldAsync(shown, overrideLiveUpdatesState: true);
        liveUpdates.AreLiveUpdatesRequested = false;

        // A newer world is held while paused, then the CAD reports the shown handle again.
        await scene.UpdateCadWorldAsync(new FlatWorldHandle(Snapshot(2), shown), overrideLiveUpdatesState: false);
        // The CAD is back at the shown state (e.g. after an undo).
        await scene.UpdateCadWorldAsync(shown, overrideLiveUpdatesState: false);
        // After resuming, the scene must keep the shown handle, checked at once without polling.
        liveUpdates.AreLiveUpdatesRequested = true;

        Assert.Same(shown, scene.FlatWorldHandle);
        Assert.Single(scene.CadWorld.Items);
    }

    [Fact]
    public async Task ASavedCadWorldStateRestoresIntoAnotherScene()
    {
        var scene = CreateScene();
        await scene.UpdateCadWorldAsync(new FlatWorldHandle(Snapshot(2)), overrideLiveUpdatesState: true);
        var other = CreateScene();

        // State taken from one scene and restored into a second scene gives it the same two items.
        scene.GetCadWorldState().RestoreTo(other);

        Assert.Equal(2, other.CadWorld.Items.Count);
    }

    [Fact]
    public async Task HidesTheItemsOfASwitchedOffCategory()
    {
        var scene = CreateScene();
        // The chair reuses the first wall's placement and content but belongs to Furniture; added
        // as instance 50, it makes 3 geometry items.
        var chair = Walls[0] with { FamilyClass = FamilyClass.Furniture, PersistentId = ["chair"] };
        var snapshot = Snapshot(2);
        snapshot = new FlatWorldSnapshot(snapshot.Instances.SetItem(new FlatWorldContentInstanceId(50), chair), snapshot.Contents, snapshot.Materials);
        await scene.UpdateCadWorldAsync(new FlatWorldHandle(snapshot), overrideLiveUpdatesState: true);
        // The items are captured before the toggle, so the same objects are checked after both the
        // switch-off and the reset.
        var items = scene.CadWorld.Items.OfType<CadGeometryItem>().ToList();

        scene.CadWorld.FamilyClassVisibility[FamilyClass.Furniture] = false;

        Assert.Equal(3, items.Count);
        Assert.False(Assert.Single(items, i => i.FamilyClass == FamilyClass.Furniture).IsVisible);
        Assert.All(items.Where(i => i.FamilyClass != FamilyClass.Furniture), i => Assert.True(i.IsVisible));

        scene.CadWorld.FamilyClassVisibility.Reset();

        Assert.All(items, i => Assert.True(i.IsVisible));
    }

    [Fact]
    public async Task AMirroredBillboardStaysMirroredInTheRenderer()
    {
        var scene = CreateScene();
        // Scaling x by -1 mirrors the tree; its content is the triangle set to face the camera.
        var tree = new FlatWorldContentInstance { Content = new FlatWorldContentId(1), Transformation = dmat4.Scale(-1, 1, 1), PersistentId = ["tree"] };
        var world = new FlatWorldSnapshot(
            ImmutableDictionary<FlatWorldContentInstanceId, FlatWorldContentInstance>.Empty.Add(new FlatWorldContentInstanceId(1), tree),
            ImmutableDictionary<FlatWorldContentId, ExportedModelContent>.Empty.Add(new FlatWorldContentId(1), Triangle with { BillboardConfiguration = BillboardConfiguration.FaceCamera }),
            ImmutableDictionary<FlatWorldMaterialId, WorldGraphMaterial>.Empty);
        await scene.UpdateCadWorldAsync(new FlatWorldHandle(world), overrideLiveUpdatesState: true);

        await scene.RendererFullUpdateAsync();

        var item = Assert.Single(scene.CadWorld.Items.OfType<CadGeometryItem>());
        // The upper 3×3 of the item's world transform times the rendered model transform must keep
        // a negative determinant, so the mirroring survives the billboard handling.
        Assert.True(new mat3(item.WorldTransform * scene.RenderedModels[item].Transform).Determinant < 0);
    }

    [Fact]
    public async Task ALightOverrideChangesTheRenderedLightUnlessItEqualsTheCadValues()
    {
        await StartRenderingSessionAsync();
        var document = Resolve<ICadDocuments>().ActiveDocument!;
        var spot = new ExportedSpotLight { Intensity = 100, BeamAngle = 0.5, Color = new vec3(1, 1, 1) };
        var spotInstance = new FlatWorldContentInstance { Content = new FlatWorldContentId(3), PersistentId = ["spot"] };
        var world = new FlatWorldSnapshot(
            ImmutableDictionary<FlatWorldContentInstanceId, FlatWorldContentInstance>.Empty.Add(new FlatWorldContentInstanceId(1), spotInstance),
            ImmutableDictionary<FlatWorldContentId, ExportedModelContent>.Empty.Add(new FlatWorldContentId(3), spot),
            ImmutableDictionary<FlatWorldMaterialId, WorldGraphMaterial>.Empty);
        await Resolve<Eltador.Cad.RenderingSync.CadRenderingSync>().SetWorldAsync(document, world);
        var scene = Resolve<EltadorScene>();
        var lampId = new CadPersistentId(["spot"]);
        CadLightItem? lamp = null;
        // Polls up to about 2 seconds until the spot light is in the CAD world.
        for (var i = 0; i < 200 && !scene.CadWorld.TryGetLight(lampId, out lamp); i++)
        {
            await Task.Delay(10);
        }
        Assert.NotNull(lamp);
        // The key of the light as exported, before any override.
        var exportedKey = lamp.LightsKey;
        var lights = Resolve<Eltador.ViewModels.LightManagement.ILightManagement>();
        var preset = await lights.AddPresetAsync("Evening");
        lights.ApplyPreset(preset!.Id);

        // An angle of 0.5 equals the CAD beam angle, so the override leaves the light key
        // unchanged.
        Assert.True(await lights.TrySetOverrideAsync((lampId, new Eltador.ViewModels.LightManagement.LightConfig("spot",
            new Eltador.ViewModels.LightManagement.LightProperties(Angle: 0.5f)))));
        Assert.Equal(exportedKey, lamp.LightsKey);

        // Intensity 200 differs from the CAD value 100, so the key changes and shows the new
        // intensity.
        Assert.True(await lights.TrySetOverrideAsync((lampId, new Eltador.ViewModels.LightManagement.LightConfig("spot",
            new Eltador.ViewModels.LightManagement.LightProperties(Intensity: 200f)))));
        Assert.NotEqual(exportedKey, lamp.LightsKey);
        Assert.Contains("Intensity = 200", lamp.LightsKey.ToString());
    }

    [Fact]
    public async Task HoveringCadGeometryHighlightsItsBimElement()
    {
        await StartRenderingSessionAsync();
        var document = Resolve<ICadDocuments>().ActiveDocument!;
        var sync = Resolve<Eltador.Cad.RenderingSync.CadRenderingSync>();
        // One BIM element, "Wall A", covers CAD instance 1; instance 2 belongs to no element.
        sync.SetBimElements(document, [new Eltador.Cad.Bim.CadBimElement("Wall A", "Walls", [new FlatWorldContentInstanceId(1)], [])]);
        await sync.SetWorldAsync(document, Snapshot(2));
        var scene = Resolve<EltadorScene>();
        for (var i = 0; i < 200 && scene.CadWorld.Items.Count != 2; i++)
        {
            await Task.Delay(10);
        }
        // The list is opened, searched and read on the host's UI thread, where the library rebuilds it.
        var ui = Resolve<HostDispatcher>();
        var list = ui.Invoke(() => Resolve<Eltador.ViewModels.Bim.BimGeometryListViewModel>());
        ui.Invoke(() => list.SearchQuery = "Wall");
        // Exactly one terminal item must match the search before the hover is tried.
        await Shared.TestHost.WaitUntilAsync(() => ui.Invoke(() => list.GetAllTerminalBimItems().Count()) == 1, "the wall in the BIM list");
        var items = scene.CadWorld.Items.OfType<CadGeometryItem>().ToList();
        var wall = items.Single(g => g.CadInstanceId == new FlatWorldContentInstanceId(1));
        var other = items.Single(g => g.CadInstanceId == new FlatWorldContentInstanceId(2));

        // The user hovers the wall's entity in the renderer, on the UI thread like the list's rebuilds. The loaded elements
        // are registered for selection after they are listed (and listed anew after renderer updates), so the hover is
        // repeated until it lands.
        var renderer = Resolve<Eltador.RendererApi.EltadorInstance>().State;
        await Shared.TestHost.WaitUntilAsync(() => ui.Invoke(() =>
        {
            // The entity is only entered once the wall has a renderer instance id.
            if (wall.RendererInstanceID is { } id)
                renderer.SimulateEntityInteraction(id.Type, id.ModelId, id.InstanceId, EntityInteractionEventKind.Entered);
            return list.HoveredBimElement?.Name == "Wall A";
        }), "the hovered BIM element");
        // Only the wall is hovered; the geometry outside the element stays unhovered.
        Assert.True(ui.Invoke(() => wall.IsHovered));
        Assert.False(ui.Invoke(() => other.IsHovered));
    }
}
