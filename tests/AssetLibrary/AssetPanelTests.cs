/*
 * Tests the renderer's asset panel and the view models around it against a live scene built by
 * AssetsHost. OpenSceneAsync writes and stores the chair and table content packages, opens and
 * activates a CAD document, and places the requested assets through CadRenderingSync. It then
 * starts the renderer and a CAD rendering session and waits until the scene lists one item per
 * placement. Each test resolves the panel or its parts from a fresh lifetime scope and drives
 * them. Pending edits are pushed into the CAD with ApplyChangesAsync, and the result is checked in
 * the CAD world snapshot. Since the scene updates asynchronously, tests wait on observed state
 * with AssetsHost.WaitUntilAsync instead of fixed delays.
 */
using Autofac;
using Eltador.Cad.Assets;
using Eltador.Cad.RenderingSync;
using Eltador.Host;
using Eltador.ViewModels.Assets;
using Eltador.ViewModels.RendererAssetLibrary;
using Eltador.ViewModels.Tests.Assets;
using GlmSharp;
using Xunit;

namespace Eltador.ViewModels.Tests.AssetLibrary;

/// <summary>The renderer's asset panel over a scene in which the CAD holds placed content-service chairs (uses the assets area's host, which writes the content packages).</summary>
public sealed class AssetPanelTests : IDisposable
{
    /// <summary>
    /// Fixed ids let tests compare against known variant ids: a placed chair or table is expected
    /// to report the same id as its VariantId.
    /// </summary>
    private static readonly Guid Chair = Guid.Parse("21111111-2222-3333-4444-555555555555");
    private static readonly Guid Table = Guid.Parse("31111111-2222-3333-4444-555555555555");

    /// <summary>
    /// xUnit builds a new instance of this class for every test, so each test gets its own host,
    /// and Dispose releases it afterwards.
    /// </summary>
    private readonly AssetsHost _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// Each entry of placed becomes one CAD asset, and repeats are allowed, so (Chair, Chair,
    /// Table) gives three assets. With no arguments the scene is opened empty.
    /// </summary>
    private async Task<EltadorScene> OpenSceneAsync(params Guid[] placed)
    {
        // Both packages are written and stored whether or not they are placed, so any test can
        // still place, import or look up either of them later.
        foreach (var (id, name) in new[] { (Chair, "Chair"), (Table, "Table") })
        {
            _host.WriteCosmosPackage(id, name);
            _host.Resolve<Chaos.Cosmos.Client.LocalCosmosClient>().StorePackage(id.ToString(), 0);
        }

        // The document is opened and activated first, and the placements below all go into that
        // same document.
        var documents = _host.Resolve<Eltador.Cad.Documents.CadDocuments>();
        var document = await _host.OpenDocumentAsync();
        await documents.ActivateAsync(document);
        foreach (var id in placed)
        {
            // Every asset is created through the CAD sync as a separate CreateOperation, so the
            // scene later learns of them as the CAD's own assets.
            await _host.Resolve<CadRenderingSync>().ExecuteAssetOperationsAsync(document, null,
                new Eltador.Cad.Assets.CreateOperation { Asset = new PlaceableAsset { AssetSource = AssetSourceType.Cosmos, Id = id, Name = "Asset" } });
        }

        // The renderer is started only when it is not already running.
        var eltador = _host.Resolve<Eltador.RendererApi.EltadorInstance>();
        if (!eltador.IsRunning)
            eltador.Start();
        var window = _host.Resolve<Eltador.ViewModels.Renderer.RendererWindowViewModel>();
        await window.StartCadRenderingSessionAsync(Task.CompletedTask, CancellationToken.None);
        // Scene?. keeps the wait going while no scene exists yet. With an empty placed array the
        // wait ends as soon as the scene exists with zero assets.
        await AssetsHost.WaitUntilAsync(() => window.Scene?.Assets.Assets.Count == placed.Length);
        return window.Scene!;
    }

    [Fact]
    public async Task OpeningThePanelSelectsTheSelectionToolAndClosingItClearsIt()
    {
        var scene = await OpenSceneAsync();
        // Panel parts are resolved from this scope, so the panel and its sub-view models come from
        // one scope and are released together when it is disposed.
        using var scope = _host.Container.BeginLifetimeScope();
        var panel = scope.Resolve<AssetLibraryPanelViewModel>();
        var terminated = 0;
        // Counts Terminated events so the test can check that a second Dispose raises no further
        // event.
        panel.Terminated += (_, _) => terminated++;

        Assert.Same(scene, panel.Scene);
        // Merely resolving the panel already switches the scene to the selection tool.
        Assert.Equal(AssetInteractionTool.Selection, scene.Assets.ActiveTool);
        // Resolving the placement controls or the selection view model from the same scope must
        // yield the panel's own instances, not new ones.
        Assert.Same(panel.MultiPlacementViewModel, scope.Resolve<IMultiAssetPlacementControls>());
        Assert.Same(panel.AssetSelectionViewModel, scope.Resolve<AssetSelectionViewModel>());
        Assert.True(panel.IsInteractionToolSupported(AssetInteractionTool.Translation));

        // Dispose is called twice on purpose: the tool must be cleared, and Terminated must fire
        // exactly once.
        panel.Dispose();
        panel.Dispose();

        Assert.Null(scene.Assets.ActiveTool);
        Assert.Equal(1, terminated);
    }

    [Fact]
    public async Task ListsTheSelectedAssetsByVariantAndDeletesThemFromTheCad()
    {
        var scene = await OpenSceneAsync(Chair, Chair, Table);
        using var scope = _host.Container.BeginLifetimeScope();
        var panel = scope.Resolve<AssetLibraryPanelViewModel>();
        var selection = panel.AssetSelectionViewModel;

        // ToList copies the assets first, so SelectedAssets can be changed without enumerating the
        // live collection.
        foreach (var item in scene.Assets.Assets.OfType<AssetSceneItem>().ToList())
            scene.Assets.SelectedAssets.Add(item);

        await AssetsHost.WaitUntilAsync(() => selection.SelectedAssetGroups.Count == 2);
        // Ordering by g.Item2 == 1 makes the check independent of group order: (Chair, 2) maps to
        // false and (Table, 1) to true, and false sorts first.
        Assert.Equal([(Chair, 2), (Table, 1)], selection.SelectedAssetGroups.Select(g => (g.VariantId, g.ItemCount)).OrderBy(g => g.Item2 == 1));
        Assert.Equal(3, selection.SelectedAssetsCount);
        Assert.True(selection.CanModifySelection);
        var chairs = selection.SelectedAssetGroups.Single(g => g.VariantId == Chair);
        // The variant's name is read only after ParentAsset is set, because the group's asset data
        // arrives asynchronously.
        await AssetsHost.WaitUntilAsync(() => chairs.ParentAsset != null);
        Assert.Equal("Chair", chairs.Variant!.Name);

        selection.Delete(chairs);
        // ApplyChangesAsync returns the changes that failed, so an empty result means the deletion
        // reached the CAD.
        var failed = await scene.Assets.ApplyChangesAsync(new Progress<int>());

        Assert.Empty(failed);
        var world = await _host.Resolve<CadRenderingSync>().GetWorld(scene.Document).GetWorldSnapshotAsync();
        // Of the three placed instances, only the table is left.
        Assert.Single(world.Instances);
        selection.DeselectAll();
        await AssetsHost.WaitUntilAsync(() => selection.SelectedAssetGroups.Count == 0);
    }

    [Fact]
    public async Task TheContextMenuOnAHoveredChairSelectsEveryChairAndDeletesThemFromTheCad()
    {
        var scene = await OpenSceneAsync(Chair, Chair, Table);
        using var scope = _host.Container.BeginLifetimeScope();
        scope.Resolve<AssetLibraryPanelViewModel>();
        var menu = scope.Resolve<IAssetContextMenuBehavior>();
        var items = scene.Assets.Assets.OfType<AssetSceneItem>().ToList();
        // Mouse interactions are simulated only after every item has a renderer instance, since
        // they are aimed at rendered entities.
        await AssetsHost.WaitUntilAsync(() => items.All(i => i.RendererInstanceID != null));
        var chair = items.First(i => i.VariantId == Chair);

        // Entering the chair and then pressing the right button makes it the last hovered asset,
        // which the context menu reads.
        scene.SimulateMouseInteraction(chair, Eltador.RendererApi.EntityInteractionEventKind.MouseEnter);
        scene.SimulateMouseInteraction(chair, Eltador.RendererApi.EntityInteractionEventKind.MouseDown,
            new Eltador.RendererApi.EltadorAPI.EntityMouseInteractionParams { ClickedMouseButtons = Eltador.RendererApi.EltadorAPI.EntityMouseInteractionMouseButton.Right });
        var hovered = menu.GetLastHoveredAssetData();
        // The hovered data carries a task for the asset's placement definition, which has to
        // finish before its name and outline can be checked.
        var definition = await hovered.AssetPlacementTask!;

        Assert.Equal((Chair, "Chair"), (definition.VariantId, definition.Name));
        Assert.NotEmpty(definition.Outline.Points);
        Assert.True(menu.CanSelectMatchingInstances(hovered));
        // Selecting the instances that match the chair's definition selects both placed chairs,
        // but not the table.
        menu.SelectMatchingInstances(definition);
        Assert.Equal(2, scene.Assets.SelectedAssets.Count(i => i.VariantId == Chair));
        Assert.True(menu.CanDeleteSelectedAssets(hovered.InstanceId));
        menu.DeleteSelectedAssets();
        Assert.Empty(await scene.Assets.ApplyChangesAsync(new Progress<int>()));
        var world = await _host.Resolve<CadRenderingSync>().GetWorld(scene.Document).GetWorldSnapshotAsync();
        // The single remaining instance's content is looked up in world.Contents and must be an
        // exported asset with the table's id.
        Assert.Equal(Table, Assert.IsType<Eltador.Cad.ExportedWorld.ExportedAsset>(world.Contents[Assert.Single(world.Instances.Values).Content]).Id);
    }

    [Fact]
    public async Task MovesAndTurnsTheSelectedAssetByTheNumbersAndDegreesTypedIntoThePanel()
    {
        var scene = await OpenSceneAsync(Chair);
        using var scope = _host.Container.BeginLifetimeScope();
        var panel = scope.Resolve<AssetLibraryPanelViewModel>();
        var item = scene.Assets.Assets.OfType<AssetSceneItem>().Single();
        scene.Assets.SelectedAssets.Add(item);
        // Numeric input is enabled only once the panel has taken in the selection, so typing any
        // earlier could be lost.
        await AssetsHost.WaitUntilAsync(() => panel.IsNumericTransformationInputEnabled);

        // A translation of 2 along X and a rotation of 90 degrees about Z are typed in, the same
        // way a user would enter them.
        panel.AssetTransformationViewModel.XTranslateValue = 2;
        panel.AssetTransformationViewModel.ZRotationValue = 90;
        // The typed values become a pending scene change asynchronously, and applying before that
        // would have nothing to apply.
        await AssetsHost.WaitUntilAsync(() => scene.Assets.HasPendingChanges);
        Assert.Empty(await scene.Assets.ApplyChangesAsync(new Progress<int>()));
        // The item is deselected and selected again, so the panel's rotation checked below is read
        // back after the selection is renewed.
        scene.Assets.SelectedAssets.Clear();
        scene.Assets.SelectedAssets.Add(scene.Assets.Assets.OfType<AssetSceneItem>().Single());

        var world = await _host.Resolve<CadRenderingSync>().GetWorld(scene.Document).GetWorldSnapshotAsync();
        var placed = Assert.Single(world.Instances.Values).Transformation;
        // In the GlmSharp matrix, m30 is column 3, row 0, the X translation, so it must equal the
        // typed 2 to three decimals.
        Assert.Equal(2.0, placed.m30, 3);
        // For a rotation θ about Z, m00 is cos θ and m01 is sin θ. At 90 degrees that is atan2(1,
        // 0) = π/2, which gives 90 after conversion.
        Assert.Equal(90.0, Math.Atan2(placed.m01, placed.m00) * 180 / Math.PI, 3);
        Assert.Equal(90f, panel.AssetTransformationViewModel.ZRotationValue);
    }

    [Fact]
    public async Task ScattersTheChosenAssetsOverTheSelectedArea()
    {
        var scene = await OpenSceneAsync();
        using var scope = _host.Container.BeginLifetimeScope();
        var panel = scope.Resolve<AssetLibraryPanelViewModel>();
        var placement = panel.MultiPlacementViewModel;
        // Builds the chair's asset view model from its stored package, and Variants.Single relies
        // on that package having exactly one variant.
        var chair = await _host.Resolve<AssetViewModelFactory>().GenerateFromCosmosAsync(Chair, CancellationToken.None);
        scene.Assets.ActiveTool = AssetInteractionTool.MultiAssetPlacement;

        placement.AddVariant(new MultiAssetPlacementItemViewModel(chair.Variants.Single()));
        // A variant already on the scatter list is rejected with ArgumentException instead of
        // being added twice.
        Assert.Throws<ArgumentException>(() => placement.AddVariant(new MultiAssetPlacementItemViewModel(chair.Variants.Single())));
        // Selects the 2 by 2 square from (0, 0) to (2, 2) as the area the chosen variants are
        // spread over.
        scene.SelectDistributionArea(new vec2(0, 0), new vec2(2, 2));

        // The placement is confirmed only once the scene reports a pending distribution for the
        // area.
        await AssetsHost.WaitUntilAsync(() => scene.Assets.AssetDistributionState == AssetDistributionState.PendingDistribution);
        await placement.ConfirmPlacementAsync();
        Assert.Empty(await scene.Assets.ApplyChangesAsync(new Progress<int>()));
        var world = await _host.Resolve<CadRenderingSync>().GetWorld(scene.Document).GetWorldSnapshotAsync();
        Assert.NotEmpty(world.Instances);
        // The scene started empty, so every asset present must have come from the scatter and be a
        // chair.
        Assert.All(scene.Assets.Assets.OfType<AssetSceneItem>(), i => Assert.Equal(Chair, i.VariantId));
    }

    [Fact]
    public async Task AnAssetImportedInTheContentBrowserIsPlacedInTheScene()
    {
        var scene = await OpenSceneAsync();
        using var scope = _host.Container.BeginLifetimeScope();
        var browser = scope.Resolve<Eltador.ViewModels.RendererAssetLibrary.Cosmos.RendererCosmosBrowserViewModel>();
        var errors = new List<Exception>();
        browser.AssetPlacementError += (_, e) => errors.Add(e.Exception);
        // The browser starts listening before the import is requested.
        browser.StartListening();

        // Simulates the content app asking this browser's importer to import the chair package.
        _host.Resolve<Chaos.Cosmos.Client.LocalCosmosClient>().RequestPackageImport(browser.ClientContext.ImporterId, Chair.ToString(), 1);

        // The placement tool is chosen before the placeholder reaches the renderer; the wait is for the placeholder.
        await AssetsHost.WaitUntilAsync(() => scene.Assets.ActiveTool == AssetInteractionTool.SingleAssetPlacement && scene.ActivePlaceholderCreation != null || errors.Count > 0);
        // Since && binds tighter than ||, the wait above ends on the placement tool with a
        // placeholder, or on any error. This line then fails the test if an error ended the wait.
        Assert.Empty(errors);
    }

    [Fact]
    public async Task TheContentBrowsersMultiSelectionChoosesTheAssetsToScatter()
    {
        var scene = await OpenSceneAsync();
        using var scope = _host.Container.BeginLifetimeScope();
        var browser = scope.Resolve<Eltador.ViewModels.RendererAssetLibrary.Cosmos.RendererCosmosBrowserViewModel>();
        var placement = scope.Resolve<IMultiAssetPlacementControls>();
        var cosmos = _host.Resolve<Chaos.Cosmos.Client.LocalCosmosClient>();
        browser.StartListening();
        // Builds the selection entry the content app would send for a package, always at revision
        // 1.
        Chaos.Cosmos.Client.PackageSelectionInfo Package(Guid id) => new() { PackageId = id.ToString(), RevisionNumber = 1 };

        // The browser turning its multi-selection on switches the scene to scattering; the scene then turns the browser's selection on.
        cosmos.RequestSelection(browser.ClientContext.ImporterId, true, []);
        await AssetsHost.WaitUntilAsync(() => scene.Assets.ActiveTool == AssetInteractionTool.MultiAssetPlacement);

        // With two packages selected in the browser, both must become variants chosen for
        // scattering.
        cosmos.RequestSelection(browser.ClientContext.ImporterId, true, [Package(Chair), Package(Table)]);
        await AssetsHost.WaitUntilAsync(() => placement.SelectedVariants.Count == 2);

        // Narrowing the browser selection to the table must drop the chair from the scatter list,
        // not only add new entries.
        cosmos.RequestSelection(browser.ClientContext.ImporterId, true, [Package(Table)]);

        await AssetsHost.WaitUntilAsync(() => placement.SelectedVariants.Count == 1);
        Assert.Equal(Table, placement.SelectedVariants[0].VariantId);
        // Leaving scatter mode must switch the browser's multi-selection off again.
        scene.Assets.ActiveTool = AssetInteractionTool.Selection;
        await AssetsHost.WaitUntilAsync(() => !cosmos.IsSelectionEnabled(browser.ClientContext));
    }

    [Fact]
    public async Task TheCustomLibrarysSelectionFollowsTheAssetsChosenForScattering()
    {
        // A fresh id keeps this local asset apart from the fixed chair id of the content packages.
        var chair = Guid.NewGuid();
        _host.WriteLocalAsset(chair, "Chair");
        // The local library is switched on before the scene opens.
        _host.UseLocalLibrary();
        await OpenSceneAsync();
        using var scope = _host.Container.BeginLifetimeScope();
        var library = scope.Resolve<Eltador.ViewModels.RendererAssetLibrary.Cosmos.RendererCustomAssetLibraryViewModel>();
        var placement = scope.Resolve<IMultiAssetPlacementControls>();
        await library.UpdateAssetsAsync(CancellationToken.None);
        var loader = Assert.Single(library.Snapshot!.Assets);
        // The wait also ends on a load error, so a failed load shows up in the next assertion
        // instead of a timeout.
        await AssetsHost.WaitUntilAsync(() => loader.Value != null || loader.LoadError != null);
        Assert.Null(loader.LoadError);

        // Selecting the asset in the custom library must add its variant to the scatter list.
        library.SelectedAssets.Add(loader.Value!);

        await AssetsHost.WaitUntilAsync(() => placement.SelectedVariants.Count == 1);
        Assert.Equal(chair, placement.SelectedVariants[0].VariantId);
        // Removing the variant from the scatter list must also clear it from the library's
        // selection, so the link works both ways.
        placement.RemoveVariant(chair);
        await AssetsHost.WaitUntilAsync(() => library.SelectedAssets.Count == 0);
    }

    [Fact]
    public async Task SwitchesTheSelectedChairsToAnotherVariant()
    {
        var blue = Guid.NewGuid();
        // The blue package is written and stored before the scene opens, so the variant switch can
        // load it.
        _host.WriteCosmosPackage(blue, "Blue chair");
        _host.Resolve<Chaos.Cosmos.Client.LocalCosmosClient>().StorePackage(blue.ToString(), 0);
        var scene = await OpenSceneAsync(Chair, Chair);
        // The chair package is rewritten after the chairs are placed, so that its variant list
        // holds both the chair and the blue variant.
        _host.WriteCosmosPackage(Chair, "Chair", variants: [Chair, blue]);
        using var scope = _host.Container.BeginLifetimeScope();
        var selection = scope.Resolve<AssetLibraryPanelViewModel>().AssetSelectionViewModel;
        foreach (var item in scene.Assets.Assets.OfType<AssetSceneItem>().ToList())
            scene.Assets.SelectedAssets.Add(item);
        // Both chairs share one variant and so form one group. Its asset data has to load before
        // the group can be edited.
        await AssetsHost.WaitUntilAsync(() => selection.SelectedAssetGroups.Count == 1 && selection.SelectedAssetGroups[0].ParentAsset != null);

        selection.EditGroup(selection.SelectedAssetGroups[0]);
        var editor = selection.ActiveGroup;
        Assert.Equal([Chair, blue], editor.AvailableVariants.Select(v => v.VariantId));
        editor.ActiveVariant = editor.AvailableVariants[1];
        // The variant switch runs through the host dispatcher and is awaited there.
        // IsSwitchingVariants must be cleared once it completes.
        await _host.Resolve<HostDispatcher>().RunAsync(editor.SwitchVariantAsync);

        Assert.False(editor.IsSwitchingVariants);
        Assert.Empty(await scene.Assets.ApplyChangesAsync(new Progress<int>()));
        // After applying, both chairs in the scene must carry the blue variant id.
        await AssetsHost.WaitUntilAsync(() => scene.Assets.Assets.OfType<AssetSceneItem>().Count(i => i.VariantId == blue) == 2);
    }

    [Fact]
    public void TheScatterListRemembersAndReplacesTheChosenVariants()
    {
        // The manager is tested alone, without a scene. Its variants are unknown placeholders
        // built for the chair id.
        var manager = new MultiAssetPlacementManager();
        var factory = _host.Resolve<AssetViewModelFactory>();
        var first = factory.GenerateUnknown(Chair, AssetSourceType.Cosmos).DefaultVariant;
        var second = factory.GenerateUnknown(Chair, AssetSourceType.Cosmos).DefaultVariant;
        var replaced = 0;
        manager.VariantsReplaced += (_, _) => replaced++;

        manager.AddVariant(Chair, first);

        Assert.True(manager.IsSelectedForMultiPlacement(Chair));
        // Replacing works only for an id already on the list: it is true for Chair and false for
        // Table, which was never added.
        Assert.True(manager.ReplaceVariant(Chair, second));
        Assert.Same(second, manager.GetVariant(Chair));
        Assert.False(manager.ReplaceVariant(Table, second));
        // VariantsReplaced counts only the one successful replacement; the failed attempt for
        // Table does not raise it.
        Assert.Equal(1, replaced);
    }

    [Theory]
    [InlineData(false, null, true, 0f)]
    [InlineData(true, 5f, false, 5f)]
    public void AScatterPropertyIsLockedWhenTheCadCannotApplyIt(bool supported, float? defaultValue, bool locked, float afterReset)
    {
        // Row 1: unsupported, with no default, so it is locked and the value stays 3. Row 2:
        // supported, with default 5, so it is unlocked and the reset gives 5.
        var property = new DistributionProperty(supported, defaultValue);
        property.ActiveValue = 3;

        property.SetToDefault();

        Assert.Equal(locked, property.IsLocked);
        // When the property is unsupported the expected value is the 3 set above, so that row's
        // afterReset of 0 is never compared.
        Assert.Equal(supported ? afterReset : 3, property.ActiveValue);
    }

    [Fact]
    public async Task DownloadsAssetModelsIntoTheCacheAndReportsTheOnesThatFail()
    {
        _host.WriteCosmosPackage(Chair, "Chair");
        _host.WriteCosmosPackage(Table, "Table", withModel: false);
        // The content app has downloaded both; the table has no model for Eltador.
        _host.Resolve<Chaos.Cosmos.Client.LocalCosmosClient>().StorePackage(Chair.ToString(), 0);
        _host.Resolve<Chaos.Cosmos.Client.LocalCosmosClient>().StorePackage(Table.ToString(), 0);
        var data = _host.Resolve<Eltador.ViewModels.AssetsModernApi.IAssetRendererDataProvider>();

        // The cache download returns successes and failures separately, keyed by asset id.
        var result = await data.DownloadAssetsToCacheAsync([Chair, Table]);

        Assert.Equal([Chair], result.Succeeded.Keys);
        Assert.Equal([Table], result.Failed.Keys);
        var key = new Eltador.ViewModels.Renderer.AssetModelKey(Chair, AssetSourceType.Cosmos);
        // The cache key of source and id must map back to the chair's id, and its cached renderer
        // data must exist on disk.
        Assert.Equal(Chair, data.FindAssetId(key));
        Assert.True(File.Exists(data.GetPathToCachedAssetRendererData(key)));
    }

    /// <summary>
    /// A content package whose Eltador representation holds an asset definition with one submesh whose albedo the user
    /// may change (its material, materials/red.mat, is red) next to the model.
    /// </summary>
    private void WriteRecolourablePackage(Guid id)
    {
        // The package is written with the CustomizableMaterial attribute, and the lines below add
        // the renderer's definition, geometry and material to its zip.
        _host.WriteCosmosPackage(id, "Lamp", attributes: ["CustomizableMaterial"]);
        // There are three vertices of three floats at 4 bytes each, which is 36 bytes of Vec3Array
        // at offset 0. They are followed by three int indices, 12 bytes at offset 36, matching the
        // data written into lamp.bin.
        var definition = new Eltador.FileFormats.AssetFormat.Asset
        {
            Materials = ["red.mat"],
            Buffers = ["lamp.bin"],
            BufferViews =
            [
                new Eltador.FileFormats.AssetFormat.BufferView { Buffer = 0, ByteOffset = 0, ByteLength = 36, Type = Eltador.FileFormats.AssetFormat.BufferContentType.Vec3Array },
                new Eltador.FileFormats.AssetFormat.BufferView { Buffer = 0, ByteOffset = 36, ByteLength = 12, Type = Eltador.FileFormats.AssetFormat.BufferContentType.IntElementArray },
            ],
            Variants =
            [
                new Eltador.FileFormats.AssetFormat.AssetVariant
                {
                    // Setting the variant id to the package id gives placed lamps that same id as
                    // their VariantId.
                    Id = id,
                    Name = "Lamp",
                    Meshes = [new Eltador.FileFormats.AssetFormat.AssetMesh { SubMeshes = [new Eltador.FileFormats.AssetFormat.AssetSubMesh
                    {
                        VerticesBufferViewIndex = 0,
                        IndicesBufferViewIndex = 1,
                        MaterialIndex = 0,
                        MaterialCustomization = new Eltador.FileFormats.AssetFormat.PartialAssetMaterialCustomization { CustomizableProperties = [Eltador.FileFormats.AssetFormat.AssetMaterialProperty.Albedo] },
                    }] }],
                },
            ],
        };
        // Packs a material whose diffuse colour is pure red, with no textures, into the bytes
        // stored for both material entries below.
        var red = Eltador.FileFormats.ExchangeableMaterials.ExchangeableMaterialPacker.PackMaterialPackage(
            new Eltador.FileFormats.ExchangeableMaterials.ExchangeableMaterial { Name = "Red", DiffuseColor = [1f, 0f, 0f] }, new Dictionary<string, byte[]>());
        // Opens the zip that WriteCosmosPackage wrote in Update mode and adds entries to it. The
        // using statement saves the archive when the method returns.
        using var zip = System.IO.Compression.ZipFile.Open(Path.Combine(_host.CosmosLibraryFolder, id.ToString(), $"{id}.zip"), System.IO.Compression.ZipArchiveMode.Update);
        using (var stream = zip.CreateEntry(Eltador.FileFormats.AssetFormat.Serialization.AssetPackageSerializer.GetAssetDefinitionFilename(id)).Open())
            Eltador.FileFormats.AssetFormat.AssetFormatSerializer.Serialize(definition, stream);
        using (var stream = zip.CreateEntry("lamp.bin").Open())
        {
            // Writes the nine vertex floats and then the three indices in the machine's byte
            // order, matching the two buffer views.
            foreach (var f in new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 })
                stream.Write(BitConverter.GetBytes(f));
            foreach (var i in new[] { 0, 1, 2 })
                stream.Write(BitConverter.GetBytes(i));
        }

        // The model reads the package's materials beside the definition, the customization panel from materials/.
        foreach (var name in new[] { "red.mat", "materials/red.mat" })
        {
            using var stream = zip.CreateEntry(name).Open();
            stream.Write(red);
        }
    }

    [Fact]
    public async Task RecoloursTheSelectedLampsAndStoresTheColourWithThem()
    {
        var lamp = Guid.Parse("41111111-2222-3333-4444-555555555555");
        WriteRecolourablePackage(lamp);
        _host.Resolve<Chaos.Cosmos.Client.LocalCosmosClient>().StorePackage(lamp.ToString(), 0);
        var scene = await OpenSceneAsync(lamp, lamp);
        using var scope = _host.Container.BeginLifetimeScope();
        var selection = scope.Resolve<AssetLibraryPanelViewModel>().AssetSelectionViewModel;
        foreach (var item in scene.Assets.Assets.OfType<AssetSceneItem>().ToList())
            scene.Assets.SelectedAssets.Add(item);
        // Both lamps share a variant and form one group, which can be edited once its asset data
        // has loaded.
        await AssetsHost.WaitUntilAsync(() => selection.SelectedAssetGroups.Count == 1 && selection.SelectedAssetGroups[0].ParentAsset != null);
        selection.EditGroup(selection.SelectedAssetGroups[0]);
        var customizations = selection.ActiveGroup.Customizations;

        // Material customizations load asynchronously, and the wait also ends on a load error,
        // which the next line then reports.
        await AssetsHost.WaitUntilAsync(() => customizations.MaterialCustomizations != null || customizations.HasLoadError);
        Assert.Null(customizations.LoadError);
        var albedo = Assert.IsType<PartialAssetCustomizationViewModel>(Assert.Single(customizations.MaterialCustomizations!)).AlbedoColor;
        // The starting albedo comes from the red material's diffuse colour of 1, 0, 0, which shows
        // here as the byte colour 255, 0, 0.
        Assert.Equal(new SkiaSharp.SKColor(255, 0, 0), albedo.ActiveValue);
        Assert.False(albedo.IsMultiValue);
        // Setting one colour on the group recolours every selected lamp.
        albedo.ActiveValue = new SkiaSharp.SKColor(0, 0, 255);

        Assert.Empty(await scene.Assets.ApplyChangesAsync(new Progress<int>()));
        await AssetsHost.WaitUntilAsync(() => scene.Assets.Assets.OfType<AssetSceneItem>().All(i => i.Customizations != default));
        // The blue of 0, 0, 255 must be stored with the placed asset as the components 0, 0 and 1.
        var stored = scene.Assets.Assets.OfType<AssetSceneItem>().First().Customizations.SubmeshMaterials[(0, 0)];
        Assert.Equal(new Eltador.ViewModels.Assets.Customization.PlacedAssetPartialMaterial { Albedo_R = 0, Albedo_G = 0, Albedo_B = 1 }, stored);
    }

    [Fact]
    public async Task ShowsNoColourPreviewForSelectedLampsOfDifferentColours()
    {
        var lamp = Guid.Parse("41111111-2222-3333-4444-555555555555");
        WriteRecolourablePackage(lamp);
        _host.Resolve<Chaos.Cosmos.Client.LocalCosmosClient>().StorePackage(lamp.ToString(), 0);
        var scene = await OpenSceneAsync(lamp, lamp);
        using var scope = _host.Container.BeginLifetimeScope();
        var selection = scope.Resolve<AssetLibraryPanelViewModel>().AssetSelectionViewModel;
        // Only the first lamp is selected, so only that one is recoloured blue, while the other
        // keeps its red.
        scene.Assets.SelectedAssets.Add(scene.Assets.Assets.OfType<AssetSceneItem>().First());
        await AssetsHost.WaitUntilAsync(() => selection.SelectedAssetGroups.Count == 1 && selection.SelectedAssetGroups[0].ParentAsset != null);
        selection.EditGroup(selection.SelectedAssetGroups[0]);
        var customizations = selection.ActiveGroup.Customizations;
        await AssetsHost.WaitUntilAsync(() => customizations.MaterialCustomizations != null || customizations.HasLoadError);
        Assert.IsType<PartialAssetCustomizationViewModel>(Assert.Single(customizations.MaterialCustomizations!)).AlbedoColor.ActiveValue = new SkiaSharp.SKColor(0, 0, 255);
        Assert.Empty(await scene.Assets.ApplyChangesAsync(new Progress<int>()));
        // The wait uses Any, because only the one recoloured lamp gets customizations.
        await AssetsHost.WaitUntilAsync(() => scene.Assets.Assets.OfType<AssetSceneItem>().Any(i => i.Customizations != default));

        // Adding every lamp, including the one already selected, gives one group of two lamps with
        // different colours.
        foreach (var item in scene.Assets.Assets.OfType<AssetSceneItem>().ToList())
            scene.Assets.SelectedAssets.Add(item);
        await AssetsHost.WaitUntilAsync(() => selection.SelectedAssetGroups.Count == 1 && selection.SelectedAssetGroups[0].ItemCount == 2);
        selection.EditGroup(selection.SelectedAssetGroups[0]);
        // The group is edited again and its customizations re-read, because the selection changed.
        customizations = selection.ActiveGroup.Customizations;

        await AssetsHost.WaitUntilAsync(() => customizations.MaterialCustomizations != null || customizations.HasLoadError);
        var albedo = Assert.IsType<PartialAssetCustomizationViewModel>(Assert.Single(customizations.MaterialCustomizations!));
        // With one red and one blue lamp, the albedo is a multi-value, so no single colour preview
        // is shown.
        Assert.True(albedo.IsMultiValue);
        Assert.Null(albedo.Preview);
    }
}
