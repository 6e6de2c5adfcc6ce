/*
 * Wraps a live viewport so that capture and scene-state calls wait until the API capture state
 * reports that it is available. A TaskCompletionSource is completed when availability turns true
 * and is replaced by a fresh one when it turns false, so new callers block until the next
 * availability. Each gated setter records its argument in a pending field before waiting. After
 * the wait it forwards the call only if that field still holds its own argument. As a result, when
 * several calls arrive during an outage, only the latest one is sent. Live-update flags,
 * resolution, camera sync, transformation and export calls pass straight through.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Eltador.Cad;
using Eltador.Cad.FlatWorld;
using Eltador.Cad.RenderingSync;
using Eltador.Cad.Views;
using Eltador.ViewModels.Renderer;
using GlmSharp;

namespace Eltador.ViewModels;

public class LiveViewportCaptureProtection : ILiveViewport
{
    private readonly ILiveViewport _viewport;
    private readonly IApiCaptureState _apiCaptureState;

    /// <summary>
    /// Not readonly: it is swapped for a new, uncompleted source whenever the API becomes
    /// unavailable.
    /// </summary>
    private TaskCompletionSource _apiAvailableTcs;
    private Camera? _pendingCamera;
    private GlobalSectionPlanes? _pendingSectionPlanes;
    private SunPosition? _pendingSunPosition;
    private IFlatWorldHandle? _pendingFlatWorldHandle;
    private Tuple<ViewportContext, ViewContent, bool>? _pendingContextArguments;

    public LiveViewportCaptureProtection(ILiveViewport viewport, IApiCaptureState apiCaptureState)
    {
        _viewport = viewport;
        _apiCaptureState = apiCaptureState;
        _apiAvailableTcs = new TaskCompletionSource();
        if (_apiCaptureState.IsAvailable)
        {
            _apiAvailableTcs.SetResult();
        }

        PropertyChangedWeakEventManager.AddHandler(_apiCaptureState, OnApiCaptureStateIsAvailableChanged, this, nameof(IApiCaptureState.IsAvailable));
    }

    private void OnApiCaptureStateIsAvailableChanged(object sender, PropertyChangedEventArgs e)
    {
        if (_apiCaptureState.IsAvailable)
        {
            _apiAvailableTcs.SetResult();
        }
        else
        {
            // Callers that already passed the completed task carry on; only later awaits block on
            // this new source.
            _apiAvailableTcs = new TaskCompletionSource();
        }
    }

    public async Task<ViewportSnapshot?> CaptureCurrentViewportAsync()
    {
        // Capture has no pending slot, so every waiting capture runs once the API is available.
        await _apiAvailableTcs.Task;
        return await _viewport.CaptureCurrentViewportAsync();
    }

    public async Task InitializeContextAsync(ViewportContext context, ViewContent content, bool forceUpdate = true)
    {
        // A new tuple per call means comparison is by reference, so two calls with equal arguments
        // still count as distinct.
        var arguments = _pendingContextArguments = new Tuple<ViewportContext, ViewContent, bool>(context, content, forceUpdate);
        await _apiAvailableTcs.Task;

        // CompareExchange clears the slot and returns its previous value. A match means no later
        // call replaced it. Example: InitializeContextAsync(A) then (B) during an outage leaves B
        // pending, so A skips and only B is forwarded.
        if (Interlocked.CompareExchange(ref _pendingContextArguments, null, arguments) == arguments)
        {
            await _viewport.InitializeContextAsync(arguments.Item1, arguments.Item2, arguments.Item3);
        }
    }

    public async Task SetCameraAsync(Camera camera)
    {
        _pendingCamera = camera;
        await _apiAvailableTcs.Task;

        // If the same camera object is passed twice while waiting, the first resumption clears the
        // slot to null and the second then fails the comparison, so the camera is forwarded once.
        if (Interlocked.CompareExchange(ref _pendingCamera, null, camera) == camera)
        {
            await _viewport.SetCameraAsync(camera);
        }
    }

    public async Task SetGlobalSectionPlanesAsync(GlobalSectionPlanes globalSectionPlanes)
    {
        _pendingSectionPlanes = globalSectionPlanes;
        await _apiAvailableTcs.Task;

        if (Interlocked.CompareExchange(ref _pendingSectionPlanes, null, globalSectionPlanes) == globalSectionPlanes)
        {
            await _viewport.SetGlobalSectionPlanesAsync(globalSectionPlanes);
        }
    }

    public async Task SetSunPositionAsync(SunPosition sunPosition)
    {
        _pendingSunPosition = sunPosition;
        await _apiAvailableTcs.Task;

        if (Interlocked.CompareExchange(ref _pendingSunPosition, null, sunPosition) == sunPosition)
        {
            await _viewport.SetSunPositionAsync(sunPosition);
        }
    }

    public async Task SetWorldAsync(IFlatWorldHandle world)
    {
        _pendingFlatWorldHandle = world;
        await _apiAvailableTcs.Task;

        if (Interlocked.CompareExchange(ref _pendingFlatWorldHandle, null, world) == world)
        {
            await _viewport.SetWorldAsync(world);
        }
    }

    /// <summary>
    /// The remaining members are not gated and reach the viewport even while the API is
    /// unavailable.
    /// </summary>
    public Task SetAreLiveUpdatesBlockedByCadAsync(bool areLiveUpdatesBlockedByCad) => _viewport.SetAreLiveUpdatesBlockedByCadAsync(areLiveUpdatesBlockedByCad);

    public Task SetAreLiveUpdatesRequestedAsync(bool areLiveUpdatesRequested) => _viewport.SetAreLiveUpdatesRequestedAsync(areLiveUpdatesRequested);

    public Task SetBimTrackIssueTransformationAsync(dmat4 transformation) => _viewport.SetBimTrackIssueTransformationAsync(transformation);

    public Task SetCameraSyncStateAsync(bool isActive) => _viewport.SetCameraSyncStateAsync(isActive);

    public Task SetViewportResolutionAsync(int pixelWidth, int pixelHeight) => _viewport.SetViewportResolutionAsync(pixelWidth, pixelHeight);

    public Task<IExportProgress> StartExportAsync() => _viewport.StartExportAsync();

    public Task FinishExportAsync() => _viewport.FinishExportAsync();
}
