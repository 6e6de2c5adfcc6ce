/*
 * Exercises the CAD rendering session end to end: opening a document, starting the renderer window
 * session, exporting views, section planes, export progress and camera updates during a capture.
 * Each test opens a document through RenderHost, starts the session, and then reaches the live
 * viewport through the current CadRenderingSession. The file also holds tests for the exclusive
 * capture states and for how scene update errors are suppressed or logged.
 */
using Eltador.Cad;
using Eltador.Cad.Documents;
using Eltador.Cad.RenderingSync;
using Eltador.Cad.Views;
using Eltador.Host;
using Eltador.RendererApi;
using Eltador.SceneModel;
using Eltador.ViewModels.Renderer;
using GlmSharp;
using Xunit;

namespace Eltador.ViewModels.Tests.Render;

public sealed class RenderingSessionTests : IDisposable
{
    private readonly RenderHost _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// This throws when no session is running, so every test starts a session before it uses the
    /// viewport.
    /// </summary>
    private ILiveViewport Viewport => ((CadRenderingSession)_host.Resolve<CadRenderingSync>().CurrentSession!).Viewport;

    [Fact]
    public async Task StartsSessionAndShowsTheActiveDocumentInANewScene()
    {
        var document = await _host.OpenAsync("House.dwg");

        var window = await _host.StartSessionAsync();

        Assert.NotNull(window.Scene);
        Assert.Same(document, window.Scene!.Document);
        Assert.Same(window.Scene, _host.Resolve<EltadorScene>());
        // Starting a session pushes the scene to the renderer exactly once.
        Assert.Equal(1, window.Scene.RendererUpdateCount);
    }

    [Fact]
    public async Task EndsTheSessionWithItsTokenAndStartsAFreshOneAfterwards()
    {
        var document = await _host.OpenAsync("House.dwg");
        using var firstSession = new CancellationTokenSource();
        var window = await _host.StartSessionAsync(firstSession.Token);
        var first = window.Scene!;

        // Cancelling the token ends the session: CurrentSession is cleared synchronously, while
        // the scene is disposed later, hence the wait.
        firstSession.Cancel();

        Assert.Null(_host.Resolve<CadRenderingSync>().CurrentSession);
        await RenderHost.WaitUntilAsync(() => first.IsDisposed, "the first scene disposed");

        // The same window starts a fresh session with a new, live scene for the document that is
        // still open.
        await _host.StartSessionAsync();
        Assert.NotSame(first, window.Scene);
        Assert.Same(document, window.Scene!.Document);
        Assert.False(window.Scene.IsDisposed);
    }

    [Fact]
    public async Task KeepsTheSceneAndMovesTheCameraSoftlyWithinADocumentButSnapsOnANewDocument()
    {
        var house = await _host.OpenAsync("House.dwg");
        var window = await _host.StartSessionAsync();
        var scene = window.Scene;
        var views = _host.Resolve<CadViews>();
        var session = _host.Resolve<CadRenderingSync>().CurrentSession!;
        var state = _host.Resolve<EltadorInstance>().State;

        await session.ExportViewAsync(await views.AddViewAsync(house, "Hall", new PerspectiveCamera { Position = new dvec3(1, 2, 3) }));

        Assert.Same(scene, window.Scene);
        // A view in the same document keeps the scene and moves the camera with lowered position
        // and rotation alpha, which is a soft transition.
        Assert.Equal(CameraTransitionFlags.LowerPositionAlpha | CameraTransitionFlags.LowerRotationAlpha, state.LastCameraTransition);

        var shed = await _host.Documents.OpenAsync(Path.Combine(_host.Root, "Documents", "Shed.dwg"));
        await session.ExportViewAsync(await views.AddViewAsync(shed, "Door", new PerspectiveCamera { Position = new dvec3(4, 5, 6) }));

        // A view from another document replaces the scene, disposes the old one and snaps the
        // camera with no transition flags.
        Assert.NotSame(scene, window.Scene);
        Assert.True(scene!.IsDisposed);
        Assert.Same(shed, window.Scene!.Document);
        Assert.Equal(CameraTransitionFlags.None, state.LastCameraTransition);
    }

    [Fact]
    public async Task AppliesTheLightPresetLinkedToTheShownView()
    {
        var house = await _host.OpenAsync("House.dwg");
        await _host.StartSessionAsync();
        var lights = _host.Resolve<Eltador.ViewModels.LightManagement.ILightManagement>();
        await lights.AddPresetAsync("Day");
        var night = await lights.AddPresetAsync("Night");
        var view = await _host.Resolve<CadViews>().AddViewAsync(house, "Evening", new PerspectiveCamera { Position = new dvec3(1, 2, 3) });
        // Links the "Evening" view to the Night preset by id; the null arguments are not used by
        // this assertion.
        await _host.Resolve<Eltador.ViewModels.ViewManagement.IEltadorViewDataManager>()
            .SaveViewDataAsync(house, "Evening", null!, new Eltador.EltadorSettings.LightPresetReference(night.Id, "Night"), false, null!);

        // Exporting the view activates its linked preset asynchronously, so the test waits for
        // ActivePreset to change.
        await _host.Resolve<CadRenderingSync>().CurrentSession!.ExportViewAsync(view);

        await RenderHost.WaitUntilAsync(() => lights.ActivePreset == night.Id, "the linked light preset active");
    }

    [Fact]
    public async Task SendsAtMostSixSectionPlanes()
    {
        await _host.OpenAsync();
        var window = await _host.StartSessionAsync();
        // Seven planes along x, with offsets -1 to -7.
        var planes = Enumerable.Range(1, 7).Select(i => new dvec4(1, 0, 0, -i)).ToArray();

        await Viewport.SetGlobalSectionPlanesAsync(new GlobalSectionPlanes(planes));

        // Only the first six are sent, so the last plane kept has offset -6, stored as a
        // single-precision vec4.
        Assert.Equal(6, window.Scene!.SectionPlanes.Length);
        Assert.Equal(new vec4(1, 0, 0, -6), window.Scene.SectionPlanes[5]);
    }

    [Fact]
    public async Task ShowsExportProgressInTheFirstNinetyPercentOfTheBar()
    {
        await _host.OpenAsync();
        var window = await _host.StartSessionAsync();

        var progress = await Viewport.StartExportAsync();
        await progress.ReportProgressAsync(new ProgressInfo(50, "Exporting"));
        await RenderHost.WaitUntilAsync(() => window.ExportProgress != null, "export progress");

        // Export progress fills the first 90% of the bar: 50% reported gives 50/100 × 0.9 = 0.45.
        Assert.Equal((0.45, "Exporting"), window.ExportProgress);

        await Viewport.FinishExportAsync();
        Assert.Null(window.ExportProgress);
    }

    [Fact]
    public async Task HoldsCameraUpdatesWhileACaptureRunsAndForwardsOnlyTheLatest()
    {
        await _host.OpenAsync();
        await _host.StartSessionAsync();
        var capture = _host.Resolve<ScreenshotCaptureState>();
        var cameraSync = _host.Resolve<HostCameraSyncState>();
        var first = new PerspectiveCamera { Position = new dvec3(1, 0, 0) };
        var second = new PerspectiveCamera { Position = new dvec3(2, 0, 0) };

        capture.Start();
        // While a screenshot capture runs, camera updates are held and the calls do not complete.
        var firstCall = Viewport.SetCameraAsync(first);
        var secondCall = Viewport.SetCameraAsync(second);
        // The short delay gives the calls time to finish if they were not held, so the assertions
        // that follow are meaningful.
        await Task.Delay(50);
        Assert.False(firstCall.IsCompleted);
        Assert.Null(cameraSync.LastCadCamera);

        capture.Stop();
        await Task.WhenAll(firstCall, secondCall);

        // After the capture stops, both calls complete but only the latest camera reaches the sync
        // state; the first one is dropped.
        Assert.Same(second, cameraSync.LastCadCamera);
    }
}

public sealed class CaptureStateTests : IDisposable
{
    private readonly RenderHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public void ScreenshotOccupiesTheRendererAndKeepsTheAppAliveUntilStopped()
    {
        var screenshot = _host.Resolve<ScreenshotCaptureState>();
        var panorama = _host.Resolve<PanoramaCaptureState>();
        var shutdown = _host.Resolve<HostShutdownManager>();
        var changed = new List<string?>();
        screenshot.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        // A running screenshot occupies the renderer: the panorama capture becomes unavailable and
        // refuses to start, and the shutdown manager holds an open scope whose reason is the
        // screenshot.
        screenshot.Start();

        Assert.True(screenshot.IsRunning);
        Assert.False(panorama.IsRunning);
        Assert.False(panorama.IsAvailable);
        Assert.Contains(nameof(ScreenshotCaptureState.IsRunning), changed);
        Assert.Equal(new object[] { CaptureStates.CaptureScreenshot }, shutdown.OpenScopeReasons);
        Assert.Throws<InvalidOperationException>(panorama.Start);

        // Stopping releases both the renderer and the shutdown scope.
        screenshot.Stop();

        Assert.False(screenshot.IsRunning);
        Assert.True(panorama.IsAvailable);
        Assert.Empty(shutdown.OpenScopeReasons);
    }
}

public sealed class SceneUpdateErrorTests
{
    private const string KnownRpcFailure = "16-0U6E-L4EG-ENH1-J3KF-SVEL-0TX4-C0";

    [Theory]
    [InlineData(HostCad.AutoCAD, KnownRpcFailure, true)]
    [InlineData(HostCad.AutoCAD, "17-OTHER", false)]
    [InlineData(HostCad.Revit, KnownRpcFailure, false)]
    public void SuppressesOnlyTheKnownRpcFailureOnAutoCad(HostCad cad, string rpcId, bool suppressed)
    {
        using var host = new RenderHost(cad);
        var window = host.Resolve<RendererWindowViewModel>();
        var error = new Scene.ModelGenerationException("Could not generate the RPC model", (object?)null, new RpcException(rpcId, "RPC failed"));

        // Suppression needs both the AutoCAD host and that exact RPC id; another id, or the same
        // id under Revit, is reported.
        Assert.Equal(suppressed, window.ShouldSupressSceneUpdateError(error));
        // Logging a mix of suppressed and ordinary errors must complete without throwing; nothing
        // else is asserted.
        window.LogSceneUpdateErrors([error, new InvalidOperationException("other")]);
    }

    [Fact]
    public async Task LogsTheItemsALiveUpdateCouldNotShow()
    {
        using var host = new RenderHost();
        var document = await host.OpenAsync();
        await host.StartSessionAsync();
        // The content is a local asset whose id has just been generated, and one asset instance
        // refers to it through content id 1.
        var contents = System.Collections.Immutable.ImmutableDictionary<Cad.FlatWorld.FlatWorldContentId, Cad.ExportedWorld.ExportedModelContent>.Empty
            .Add(new Cad.FlatWorld.FlatWorldContentId(1), new Cad.ExportedWorld.ExportedAsset { Source = Cad.Assets.AssetSourceType.Local, Id = Guid.NewGuid() });
        var instances = System.Collections.Immutable.ImmutableDictionary<Cad.FlatWorld.FlatWorldContentInstanceId, Cad.FlatWorld.FlatWorldContentInstance>.Empty
            .Add(new Cad.FlatWorld.FlatWorldContentInstanceId(11), new Cad.FlatWorld.FlatWorldContentInstance { Content = new Cad.FlatWorld.FlatWorldContentId(1), PersistentId = ["chair"], FamilyClass = FamilyClass.Asset });

        await host.Resolve<CadRenderingSync>().SetWorldAsync(document, new Cad.FlatWorld.FlatWorldSnapshot(instances, contents,
            System.Collections.Immutable.ImmutableDictionary<Cad.FlatWorld.FlatWorldMaterialId, Cad.ExportedWorld.WorldGraphMaterial>.Empty));

        var log = Path.Combine(host.Root, "App", "Logs", "Eltador.log");
        // The update error reaches the log file asynchronously, so the test polls until the file
        // exists and contains the update error text.
        await RenderHost.WaitUntilAsync(() => File.Exists(log) && File.ReadAllText(log).Contains("Exception thrown during update of"), "the logged update error");
    }
}
