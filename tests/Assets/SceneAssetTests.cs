/*
 * Exercises the renderer-side asset layer against the CAD rendering sync. Each test opens a
 * document whose CAD world holds one placed chair and starts the renderer session. It then drives
 * selection, transforms, material customizations, deletion, area distribution or single placement
 * through the scene's asset layer. Edits made in the layer stay pending until ApplyChangesAsync
 * writes them to the CAD. Most tests check the result by reading a world snapshot from
 * CadRenderingSync rather than the layer. Each test class instance owns a fresh AssetsHost and
 * disposes it when the test ends.
 */
using Eltador.Cad.Assets;
using Eltador.Cad.RenderingSync;
using Eltador.SceneModel;
using Eltador.ViewModels.Assets;
using Eltador.ViewModels.RendererAssetLibrary;
using Eltador.ViewModels.Renderer;
using GlmSharp;
using Xunit;

namespace Eltador.ViewModels.Tests.Assets;

/// <summary>The CAD's placed assets in the renderer scene, selecting them, and editing them back into the CAD.</summary>
public sealed class SceneAssetTests : IDisposable
{
    /// <summary>
    /// Variant id of the one test asset, written to both the local library and the Cosmos package
    /// store so either source type can resolve it.
    /// </summary>
    private static readonly Guid Chair = Guid.Parse("11111111-2222-3333-4444-555555555555");

    /// <summary>
    /// xUnit builds one class instance per test, so every test gets its own host and container,
    /// torn down by Dispose.
    /// </summary>
    private readonly AssetsHost _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// The renderer window's main scene for a document in which the CAD holds one placed local chair,
    /// started as the host starts the renderer (live link on the active document).
    /// </summary>
    private async Task<(EltadorScene Scene, AssetSceneItem Item)> OpenSceneWithAChairAsync(AssetSourceType source = AssetSourceType.Local)
    {
        // The asset is written to the local library and stored as a Cosmos package before any
        // document opens, so the Theory can place it with either source type.
        _host.WriteLocalAsset(Chair, "Chair");
        _host.UseLocalLibrary();
        _host.WriteCosmosPackage(Chair, "Chair");
        _host.Resolve<Chaos.Cosmos.Client.LocalCosmosClient>().StorePackage(Chair.ToString(), 0);
        var documents = _host.Resolve<Eltador.Cad.Documents.CadDocuments>();
        // The document is opened and activated first so that the live link and the create
        // operation below target the active document.
        var document = await _host.OpenDocumentAsync();
        await documents.ActivateAsync(document);
        // The chair is placed in the CAD world before the renderer session starts, so the session
        // picks it up in its first load.
        await _host.Resolve<CadRenderingSync>().ExecuteAssetOperationsAsync(document, null,
            new Eltador.Cad.Assets.CreateOperation { Asset = new PlaceableAsset { AssetSource = source, Id = Chair, Name = "Chair" } });
        var eltador = _host.Resolve<Eltador.RendererApi.EltadorInstance>();
        // The guard keeps Start from being called again when the instance is already running.
        if (!eltador.IsRunning)
        {
            eltador.Start();
        }

        var window = _host.Resolve<Eltador.ViewModels.Renderer.RendererWindowViewModel>();
        await window.StartCadRenderingSessionAsync(Task.CompletedTask, CancellationToken.None);
        // The scene fills asynchronously; waiting for exactly one asset avoids racing the initial
        // sync, and Assert.Single below fails on a duplicate.
        await AssetsHost.WaitUntilAsync(() => window.Scene?.Assets.Assets.Count == 1);
        // Scene is non-null here because the wait only ends once Scene is set and holds one asset.
        return (window.Scene!, Assert.IsType<AssetSceneItem>(Assert.Single(window.Scene!.Assets.Assets)));
    }

    /// <summary>
    /// Runs once per source type, with both cases using the same Chair id.
    /// </summary>
    [Theory]
    [InlineData(AssetSourceType.Local)]
    [InlineData(AssetSourceType.Cosmos)]
    public async Task ShowsTheCadsPlacedAssetsInTheRendererScene(AssetSourceType source)
    {
        var (scene, item) = await OpenSceneWithAChairAsync(source);
        var sync = _host.Resolve<CadRenderingSync>();

        // A full renderer update is needed before RenderedModels holds a RenderModel for the item.
        await scene.RendererFullUpdateAsync();
        var model = Assert.IsType<RenderModel>(scene.RenderedModels[item]);
        // Deleting on the CAD side through the sync must remove the item from the layer, which
        // shows changes flow from CAD to renderer; CadId is set on items that came from the CAD.
        await sync.ExecuteAssetOperationsAsync(scene.Document, null, new Eltador.Cad.Assets.DeleteOperation { AssetInstanceId = item.CadId!.Value });
        await AssetsHost.WaitUntilAsync(() => scene.Assets.Assets.Count == 0);

        Assert.Equal((Chair, source), (item.VariantId, item.Source));
        // The resolved test model has one mesh with one submesh of three indices.
        Assert.Equal(3, Assert.Single(Assert.Single(model.Meshes).Submeshes).Indices.Length);
    }

    [Fact]
    public async Task SelectsAndDeselectsAnAssetByClickingItInTheViewport()
    {
        var (scene, item) = await OpenSceneWithAChairAsync();
        // Clicks act as selection only while the Selection tool is active.
        scene.Assets.ActiveTool = AssetInteractionTool.Selection;
        var leftClick = new Eltador.RendererApi.EltadorAPI.EntityMouseInteractionParams { ClickedMouseButtons = Eltador.RendererApi.EltadorAPI.EntityMouseInteractionMouseButton.Left };

        scene.SimulateMouseInteraction(item, Eltador.RendererApi.EntityInteractionEventKind.MouseDown, leftClick);
        // Copied with ToArray because SelectedAssets changes with the second click.
        var selected = scene.Assets.SelectedAssets.ToArray();
        var selectedEffect = item.Effect;
        // A second left MouseDown on the already selected item deselects it and resets its effect.
        scene.SimulateMouseInteraction(item, Eltador.RendererApi.EntityInteractionEventKind.MouseDown, leftClick);

        Assert.Equal([item], selected);
        Assert.Equal(scene.Assets.Theme.SelectedEffect, selectedEffect);
        Assert.Empty(scene.Assets.SelectedAssets);
        Assert.False(item.IsSelected);
    }

    [Fact]
    public async Task SelectsTheAssetsOfADragSelectionInTheViewport()
    {
        var (scene, _) = await OpenSceneWithAChairAsync();
        // A second chair is placed through the CAD so the drag covers two items.
        await _host.Resolve<CadRenderingSync>().ExecuteAssetOperationsAsync(scene.Document, null,
            new Eltador.Cad.Assets.CreateOperation { Asset = new PlaceableAsset { AssetSource = AssetSourceType.Local, Id = Chair, Name = "Chair" } });
        await AssetsHost.WaitUntilAsync(() => scene.Assets.Assets.Count == 2);
        scene.Assets.ActiveTool = AssetInteractionTool.Selection;
        var both = scene.Assets.Assets.OfType<AssetSceneItem>().ToArray();

        // Both items are compared as sets since the order of selection is not asserted.
        scene.SimulateDragSelection(both);

        Assert.Equal(both.ToHashSet(), scene.Assets.SelectedAssets.ToHashSet());
        Assert.All(both, item => Assert.True(item.IsSelected));
        Assert.All(both, item => Assert.Same(scene.Assets.Theme.SelectedEffect, item.Effect));
    }

    [Fact]
    public async Task AppliesAnEditedTransformToTheCadDocument()
    {
        var (scene, item) = await OpenSceneWithAChairAsync();
        // In GlmSharp, Translate(2, 0, 0) stores the x offset in m30, which is what the CAD
        // transform is checked against below.
        var moved = mat4.Translate(2, 0, 0);

        var sourceState = _host.Resolve<IAssetLibrarySourceState>();

        scene.Assets.InteractiveAssetTransform(item, moved);
        // Both values are captured between the edit and the apply: while changes are pending, the
        // asset library source configuration is locked, and after the apply it is unlocked again.
        var pending = scene.Assets.HasPendingChanges;
        var sourceLockedWhilePending = !sourceState.CanChangeAssetLibrarySourceConfiguration;
        // ApplyChangesAsync returns the items that failed; an empty result means every change
        // reached the CAD.
        var failed = await scene.Assets.ApplyChangesAsync(new Progress<int>());

        Assert.True(pending);
        Assert.True(sourceLockedWhilePending);
        Assert.True(sourceState.CanChangeAssetLibrarySourceConfiguration);
        Assert.Empty(failed);
        Assert.False(scene.Assets.HasPendingChanges);
        var world = await _host.Resolve<CadRenderingSync>().GetWorld(scene.Document).GetWorldSnapshotAsync();
        // Compared to five decimal places because the stored transform is floating point.
        Assert.Equal(2.0, Assert.Single(world.Instances.Values).Transformation.m30, 5);
    }

    [Fact]
    public async Task StoresACustomizedMaterialWithThePlacedAssetInTheCad()
    {
        var (scene, item) = await OpenSceneWithAChairAsync();
        // One customization, keyed by mesh 0 and submesh 0, that picks alternative material index
        // 1.
        var customizations = new Eltador.ViewModels.Assets.Customization.PlacedAssetCustomizations(
            new Dictionary<(short MeshIndex, short SubmeshIndex), Eltador.ViewModels.Assets.Customization.IMaterialCustomizationData>
            {
                [(0, 0)] = new Eltador.ViewModels.Assets.Customization.AlternativeMaterial { MaterialIndex = 1 },
            });

        scene.Assets.InteractiveAssetCustomize(item, customizations);
        var failed = await scene.Assets.ApplyChangesAsync(new Progress<int>());

        Assert.Empty(failed);
        var world = await _host.Resolve<CadRenderingSync>().GetWorld(scene.Document).GetWorldSnapshotAsync();
        // The CAD instance stores the customization's Serialized form as its parametric options
        // data.
        Assert.Equal(customizations.Serialized, Assert.Single(world.Instances.Values).AssetParametricOptionsData);
        // The layer reloads the item from the CAD afterwards, so the wait checks that the
        // round-tripped item carries customizations equal by == to the ones applied.
        await AssetsHost.WaitUntilAsync(() => scene.Assets.Assets.OfType<AssetSceneItem>().SingleOrDefault()?.Customizations == customizations);
    }

    [Fact]
    public async Task DeletingAnAssetInTheRendererDeletesItInTheCad()
    {
        var (scene, item) = await OpenSceneWithAChairAsync();

        // The delete is only staged; the CAD keeps the instance until ApplyChangesAsync runs.
        scene.Assets.InteractiveAssetDelete([item]);
        var failed = await scene.Assets.ApplyChangesAsync(new Progress<int>());

        Assert.Empty(failed);
        var world = await _host.Resolve<CadRenderingSync>().GetWorld(scene.Document).GetWorldSnapshotAsync();
        Assert.Empty(world.Instances);
    }

    [Fact]
    public async Task DiscardingAnEditRestoresTheAsset()
    {
        var (scene, item) = await OpenSceneWithAChairAsync();
        // Captured before the edit so the test can prove that DiscardChanges restores it and
        // clears the pending set.
        var original = item.WorldTransform;

        scene.Assets.InteractiveAssetTransform(item, mat4.Translate(2, 0, 0));
        scene.Assets.DiscardChanges();

        Assert.False(scene.Assets.HasPendingChanges);
        Assert.Equal(original, item.WorldTransform);
    }

    [Fact]
    public async Task DistributesManyAssetsOverAnAreaAndPlacesThemInTheCad()
    {
        var (scene, _) = await OpenSceneWithAChairAsync();
        var layer = scene.Assets;
        // The multi-placement tool must be active and the session begun before a distribution area
        // can be selected, here 2 by 2 units.
        layer.ActiveTool = AssetInteractionTool.MultiAssetPlacement;
        layer.BeginMultiAssetPlacement();
        scene.SelectDistributionArea(new vec2(0, 0), new vec2(2, 2));

        // With density 1 and no random rotation, scale or tilt, the 2 by 2 area yields four
        // preview items, each built by the factory for the chair key.
        await layer.GenerateDistributionAsync(
            new Dictionary<AssetModelKey, Func<AssetSceneItem>> { [new(Chair, AssetSourceType.Local)] = () => new AssetSceneItem(layer, AssetSourceType.Local, Chair, "Chair") },
            Eltador.RendererApi.MultiAssetPlacementDistributionType.Distributed, density: 1, randomRotation: false,
            randomScaleFactor: 0, randomTiltAngle: 0, maximumOverlap: 0);
        // Captured before confirming: the previews are already in the layer (the original chair
        // plus four), and the state is PendingDistribution.
        var pendingState = layer.AssetDistributionState;
        var shown = layer.Assets.Count;
        // Confirming turns the previews into pending creations and returns the state to Idle; the
        // apply then leaves five instances in the CAD.
        layer.ConfirmPendingAssetDistributionPlacement();
        var failed = await layer.ApplyChangesAsync(new Progress<int>());

        Assert.Equal(AssetDistributionState.PendingDistribution, pendingState);
        Assert.Equal(1 + 4, shown);
        Assert.Equal(AssetDistributionState.Idle, layer.AssetDistributionState);
        Assert.Empty(failed);
        var world = await _host.Resolve<CadRenderingSync>().GetWorld(scene.Document).GetWorldSnapshotAsync();
        Assert.Equal(1 + 4, world.Instances.Count);
    }

    [Fact]
    public async Task PlacesAnAssetInteractivelyInTheRenderer()
    {
        var (scene, _) = await OpenSceneWithAChairAsync();
        var layer = scene.Assets;
        layer.ActiveTool = AssetInteractionTool.SingleAssetPlacement;
        var placedActions = new List<Eltador.ViewModels.ClickTracking.AssetPlacementUserAction>();
        EventHandler<Eltador.ViewModels.ClickTracking.AssetPlacementUserAction> onPlaced = (_, e) => placedActions.Add(e);
        // AssetPlaced is static, so the handler is removed in finally to keep it out of other
        // tests.
        AssetsLayer.AssetPlaced += onPlaced;
        try
        {
            // The placement session lasts until the returned handle is disposed, so Place must be
            // called inside this using.
            using (await layer.BeginSingleAssetPlacementAsync(new AssetModelKey(Chair, AssetSourceType.Local),
                       () => new AssetSceneItem(layer, AssetSourceType.Local, Chair, "Chair")))
            {
                // ActivePlaceholderCreation is set while the single-placement session runs;
                // placing at x = 5 creates the new item.
                scene.ActivePlaceholderCreation!.Place(mat4.Translate(5, 0, 0));
            }

            Assert.Equal(2, layer.Assets.Count);
            // Exactly one pending change, a view-model CreateOperation, belongs to the placed
            // item.
            var (placed, operation) = Assert.Single(layer.PendingChanges);
            Assert.IsType<Eltador.ViewModels.Assets.CreateOperation>(operation);
            Assert.Equal(5f, placed.WorldTransform.m30, 5);
            Assert.Contains(placedActions, a => a.AssetId == Chair);
            Assert.Empty(await layer.ApplyChangesAsync(new Progress<int>()));
            var world = await _host.Resolve<CadRenderingSync>().GetWorld(scene.Document).GetWorldSnapshotAsync();
            Assert.Equal(2, world.Instances.Count);
        }
        finally
        {
            AssetsLayer.AssetPlaced -= onPlaced;
        }
    }
}
