/*
 * Tests placing a content-service asset into the active CAD document, the placement modes on
 * offer, and the lock on library configuration during a placement. Services come from the host
 * container, and a finished placement shows up in the exported world read through
 * CadRenderingSync. Placement from the content browser starts with an import request on the local
 * content client and ends in an error event when the licence check refuses it. The direct test
 * enters the manager's placement step through reflection and then waits for the controller's end
 * event.
 */
using System.Reflection;
using Chaos.Cosmos.Client;
using Eltador.Cad.Assets;
using Eltador.Cad.ExportedWorld;
using Eltador.Cad.RenderingSync;
using Eltador.ViewModels.Assets;
using Eltador.ViewModels.Assets.Cosmos;
using Eltador.ViewModels.Assets.Placement;
using Eltador.ViewModels.ClickTracking;
using Xunit;

namespace Eltador.ViewModels.Tests.Assets;

/// <summary>Placing a content-service asset into the CAD model, the placement modes, and the library lock.</summary>
public sealed class PlacementTests : IDisposable
{
    private static readonly Guid Sofa = Guid.Parse("50fa0000-0000-0000-0000-000000000001");

    private readonly AssetsHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task PlacingFromTheContentBrowserIsRefusedWithoutALicence()
    {
        _host.WriteCosmosPackage(Sofa, "Sofa");
        var controller = _host.Resolve<IAssetPlacementController>();
        var started = false;
        var error = new TaskCompletionSource<AssetPlacementErrorEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        controller.AssetPlacementStarted += (_, _) => started = true;
        controller.AssetPlacementError += (_, e) => error.TrySetResult(e);
        var browser = _host.Resolve<CosmosBrowserViewModel>();
        // The browser starts listening before the import request is sent, so the request reaches
        // it.
        browser.StartListening();

        _host.Resolve<LocalCosmosClient>().RequestPackageImport(browser.ClientContext.ImporterId, Sofa.ToString(), 0);

        // The refusal arrives as an error event carrying an exception; placement never starts, and
        // the library configuration can still be changed.
        Assert.NotNull((await error.Task.WaitAsync(TimeSpan.FromSeconds(10))).Exception);
        Assert.False(started);
        Assert.True(_host.Resolve<IAssetLibrarySourceState>().CanChangeAssetLibrarySourceConfiguration);
    }

    [Fact]
    public async Task PlacesAContentServiceAssetIntoTheCadModel()
    {
        _host.WriteCosmosPackage(Sofa, "Sofa");
        var document = _host.Resolve<Eltador.Cad.Documents.ICadDocuments>().ActiveDocument!;
        var manager = _host.Resolve<EltadorAssetManager>();
        var failures = new List<string?>();
        manager.PlacementFailed += (_, e) => failures.Add(e.ErrorMessage);
        var ended = new TaskCompletionSource<AssetPlacementCompletionEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        var placed = new List<AssetPlacementUserAction>();
        var controller = _host.Resolve<AssetPlacementController>();
        controller.AssetPlacementEnded += (_, e) => ended.TrySetResult(e);
        controller.AssetPlaced += (_, e) => placed.Add(e);

        // The licence stand-in refuses BeginAssetPlacement, so the placement is begun behind that check: with the
        // event arguments the content browser builds, handed to the manager's own placement step.
        var definition = await _host.Resolve<ICosmosAssetDataProvider>().GetAssetDefinitionAsync(Sofa, 0);
        // FirstFloor is the mode that places the asset 3 m up, which the m32 check on the instance
        // transform reads back.
        var mode = _host.Resolve<IAssetPlacementModeProvider>().PlacementModes.First(m => m.PlacementName == "FirstFloor");
        // The step is looked up by name as a non-public instance method; if it were renamed,
        // GetMethod would return null and the Invoke below would throw.
        var placementStep = typeof(EltadorAssetManager).GetMethod("OnAssetPlacementStartedAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // The returned object is cast to Task and awaited, so exceptions from the step surface
        // here; the last event argument is null.
        await (Task)placementStep.Invoke(manager, [new AssetPlacementEventArgs(definition, AssetSourceType.Cosmos, mode, null)])!;

        var end = await ended.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Empty(failures);
        Assert.True(end.HasLeftPlacementMode);
        var world = await _host.Resolve<CadRenderingSync>().GetWorld(document).GetWorldSnapshotAsync();
        var asset = Assert.IsType<ExportedAsset>(Assert.Single(world.Contents.Values));
        Assert.Equal((AssetSourceType.Cosmos, Sofa), (asset.Source, asset.Id));
        // The instance's m32 entry is 3.0 to five decimal places, matching the 3 m offset of the
        // first-floor mode.
        Assert.Equal(3.0, Assert.Single(world.Instances.Values).Transformation.m32, 5);
        // Reported as a user action.
        Assert.NotEmpty(placed);
        Assert.All(placed, p => Assert.Equal(Sofa, p.AssetId));
    }

    [Fact]
    public void OffersTheCadsPlacementModesWithTheFirstAsDefault()
    {
        using var browser = _host.Resolve<AssetLibraryBrowserViewModel>();

        var modes = browser.AvailablePlacementModes.ToArray();

        // The modes come in the CAD's order: at the origin first and marked default, on the first
        // floor second.
        Assert.Equal([("At the origin", true), ("On the first floor (3 m up)", false)], modes.Select(m => (m.Text, m.IsDefault)));
    }

    [Fact]
    public void LocksTheLibrarySourceWhileACadPlacementRuns()
    {
        using var browser = _host.Resolve<AssetLibraryBrowserViewModel>();
        var controller = _host.Resolve<AssetPlacementController>();

        // Ending with hasLeftPlacementMode false keeps the controller in placement mode, which
        // locks library configuration; ending again with true leaves placement mode and lifts the
        // lock.
        controller.EndAssetPlacement(returnToAssetSelection: false, hasLeftPlacementMode: false);
        var whilePlacing = browser.CanConfigureAssetLibrary;
        controller.EndAssetPlacement(returnToAssetSelection: true, hasLeftPlacementMode: true);

        Assert.False(whilePlacing);
        Assert.True(browser.CanConfigureAssetLibrary);
    }
}
