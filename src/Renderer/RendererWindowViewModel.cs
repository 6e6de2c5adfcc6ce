/*
 * Connects a CAD live-sync session to the renderer and exposes the resulting scene and export
 * progress as bindable properties. StartCadRenderingSessionAsync hands the nested LiveViewport to
 * the CAD rendering sync, which then drives it through export, context, camera, sun and
 * section-plane calls. A TaskCompletionSource relays the renderer load outcome to each scene that
 * is created. Export reports fill ExportProgress from 0 to 0.9 and scene update reports fill it
 * from 0.9 to 1. Cancelling the session token disposes the session and scene and resets the shared
 * live-sync state.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Eltador.Cad;
using Eltador.Cad.Documents;
using Eltador.Cad.FlatWorld;
using Eltador.Cad.RenderingSync;
using Eltador.Cad.Views;
using Eltador.EltadorSettings;
using Eltador.ExtensionMethods;
using Eltador.Integration;
using Eltador.RendererApi;
using Eltador.SceneModel;
using static Eltador.SceneModel.Scene;
using Eltador.ViewModels.AutoQaPerformance;
using Eltador.ViewModels.Collaboration.BimTrack;
using Eltador.ViewModels.EltadorViews;
using Eltador.ViewModels.LightManagement;
using Eltador.ViewModels.ViewManagement;
using Eltador.ViewModels.WorldTransfer;

namespace Eltador.ViewModels.Renderer;

public class RendererWindowViewModel : ObservableObject
{
    private readonly IEltadorInstance _eltador;
    private readonly IDispatcher _dispatcher;
    private readonly ICadRenderingSync _cadRenderingSync;
    private readonly IViewportContextProvider _viewportContextProvider;
    private readonly IViewportSnapshotProvider _viewportSnapshotProvider;
    private readonly ISettingsDataProvider _settingsDataProvider;
    /// <summary>
    /// Completed from the renderer load task given to StartCadRenderingSessionAsync, and its Task
    /// is passed to every scene the factory builds. Because a TaskCompletionSource can be completed
    /// only once, one view model serves one session.
    /// </summary>
    private readonly TaskCompletionSource _rendererLoadTcs;
    private readonly ICameraSyncState _cameraSyncState;
    private readonly ISunSettingsUpdater _sunSettingsUpdater;
    private readonly IEltadorViewDataManager _eltadorViewDataManager;
    private readonly ILiveUpdatesState _liveUpdatesState;
    private readonly EltadorSceneFactory _eltadorSceneFactory;
    private readonly ICadEnvironment _cadEnvironment;
    private readonly IApiCaptureState _apiCaptureState;
    /// <summary>
    /// Resolved only when ApplyLinkedPresetAsync first applies settings.
    /// </summary>
    private readonly Lazy<IRendererSettingsUpdater> _rendererSettingsUpdater;
    private readonly VisualSettingsManager _visualSettingsManager;
    private readonly ILogger _logger;
    private readonly IAutoQaPerformanceLogger _autoQaPerformanceLogger;
    private readonly ILightManagement _lightManagement;

    private ILiveViewport? _liveViewport;
    private EltadorScene? _scene;
    /// <summary>
    /// Null means no export progress is shown; otherwise Progress runs from 0 to 1.
    /// </summary>
    private (double Progress, string Description)? _exportProgress;

    public EltadorScene? Scene
    {
        get => _scene;
        private set => SetProperty(ref _scene, value);
    }

    public (double Progress, string Description)? ExportProgress
    {
        get => _exportProgress;
        private set => SetProperty(ref _exportProgress, value);
    }

    public RendererWindowViewModel(IEltadorInstance eltador, IDispatcher dispatcher, ICadRenderingSync cadRenderingSync,
        IViewportContextProvider viewportContextProvider, IViewportSnapshotProvider viewportSnapshotProvider, ISettingsDataProvider settingsDataProvider, ICameraSyncState cameraSyncState,
        ISunSettingsUpdater sunSettingsUpdater, IEltadorViewDataManager eltadorViewDataManager, ILiveUpdatesState liveUpdatesState,
        EltadorSceneFactory eltadorSceneFactory, ICadEnvironment cadEnvironment, IApiCaptureState apiCaptureState, Lazy<IRendererSettingsUpdater> rendererSettingsUpdater,
        VisualSettingsManager visualSettingsManager, ILogger logger, IAutoQaPerformanceLogger autoQaPerformanceLogger, ILightManagement lightManagement)
    {
        _eltador = eltador;
        _dispatcher = dispatcher;
        _cadRenderingSync = cadRenderingSync;
        _viewportContextProvider = viewportContextProvider;
        _viewportSnapshotProvider = viewportSnapshotProvider;
        _settingsDataProvider = settingsDataProvider;
        // RunContinuationsAsynchronously keeps code awaiting the load, such as scene setup, from
        // running inline on the thread that completes the load task.
        _rendererLoadTcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _cameraSyncState = cameraSyncState;
        _sunSettingsUpdater = sunSettingsUpdater;
        _eltadorViewDataManager = eltadorViewDataManager;
        _liveUpdatesState = liveUpdatesState;
        _eltadorSceneFactory = eltadorSceneFactory;
        _cadEnvironment = cadEnvironment;
        _apiCaptureState = apiCaptureState;
        _rendererSettingsUpdater = rendererSettingsUpdater;
        _visualSettingsManager = visualSettingsManager;
        _logger = logger;
        _autoQaPerformanceLogger = autoQaPerformanceLogger;
        _lightManagement = lightManagement;
    }

    public async Task<ICadRenderingSession> StartCadRenderingSessionAsync(Task rendererLoadTask, CancellationToken cancellationToken = default)
    {
        // Passes CancellationToken.None so the continuation runs whatever the session token does,
        // and the load outcome always reaches _rendererLoadTcs.
        rendererLoadTask.ContinueWith(OnRendererLoadCompleted, CancellationToken.None);

        // The graphics override state is set from the current settings before the export and live
        // sync begin.
        await _cadRenderingSync.SetGraphicsOverrideStateAsync(_settingsDataProvider.CurrentSettingsData.GetValue<Setting.DisplayRevitFilters, bool>());

        // ReSharper disable once MethodSupportsCancellation
        _liveViewport = new LiveViewportCaptureProtection(new LiveViewport(this, cancellationToken), _apiCaptureState);
        // The sync exports through _liveViewport and then calls back into it for every later
        // update.
        var session = await _cadRenderingSync.ExportAndStartLiveSyncAsync(_liveViewport, cancellationToken);
        // If the token is already cancelled, Register runs the callback at once, so the session is
        // disposed right away.
        cancellationToken.Register(session.Dispose);

        // Registered after the dispose callback; cancellation callbacks run in reverse order of
        // registration, so this reset runs before the session is disposed.
        cancellationToken.Register(OnRenderingSessionEnded);

        return session;

        void OnRendererLoadCompleted(Task t)
        {
            // Both faulted and cancelled loads end here, so scenes waiting on the load task see a
            // cancellation rather than an exception.
            if (t.Status != TaskStatus.RanToCompletion)
            {
                _rendererLoadTcs.SetCanceled();
                return;
            }

            _rendererLoadTcs.SetResult();
        }
    }

    /// <summary>
    /// Clears the CAD-side live-update block and puts the shared static issue transformation back
    /// to identity, so nothing from the ended session lingers.
    /// </summary>
    private void OnRenderingSessionEnded()
    {
        _liveUpdatesState.AreLiveUpdatesBlockedByCad = false;
        BimTrackToEltadorConverter.IssueTransformation = GlmSharp.mat4.Identity;
    }

    /// <summary>
    /// Everything is logged inside one named scope. Suppressed errors are skipped, and a
    /// SceneModelException that has a subject is logged with that subject in its message.
    /// </summary>
    public void LogSceneUpdateErrors(IEnumerable<Exception> exceptions)
    {
        using (_logger.BeginScope("Begin scene update errors", "End scene update errors"))
        {
            foreach (var exception in exceptions)
            {
                if (ShouldSupressSceneUpdateError(exception))
                {
                    continue;
                }

                if (exception is SceneModelException { Subject: not null } sceneModelException)
                {
                    _logger.LogException(sceneModelException, $"Exception thrown during update of {sceneModelException.Subject}:");
                    continue;
                }

                _logger.LogException(exception);
            }
        }
    }

    /// <summary>
    /// Suppresses only a model generation error under one host CAD value whose inner RPC exception
    /// carries this exact ID; every other error is logged.
    /// </summary>
    public bool ShouldSupressSceneUpdateError(Exception exception)
    {
        if (_cadEnvironment.HostCad == HostCad.AutoCAD &&
            exception is ModelGenerationException &&
            exception.InnerException is RpcException rpcException &&
            rpcException.RpcID == "16-0U6E-L4EG-ENH1-J3KF-SVEL-0TX4-C0")
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// The object the CAD rendering sync calls back into for the length of one session. Each of its
    /// methods reaches the view model's services through _owner.
    /// </summary>
    private sealed class LiveViewport : ILiveViewport
    {
        /// <summary>
        /// Any section planes past this count are dropped in SetGlobalSectionPlanesAsync.
        /// </summary>
        private const int MaxSectionPlanes = 6;

        private readonly RendererWindowViewModel _owner;
        private readonly CancellationToken _cancellationToken;
        private IDisposable? _exportAutoQaPerformanceEvent;

        public LiveViewport(RendererWindowViewModel owner, CancellationToken cancellationToken)
        {
            _owner = owner;
            // The linked source is cancelled together with the session token. Its callback clears
            // the shared viewport context and disposes the source, so the token is not used after
            // it has been cancelled.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _cancellationToken = cts.Token;
            _cancellationToken.Register(() =>
            {
                _owner._viewportContextProvider.Context = null;
                cts.Dispose();
            });
        }

        /// <summary>
        /// Opens the export performance event that FinishExportAsync closes, and shows the update
        /// indicator when that API is available. It completes synchronously with a progress
        /// updater.
        /// </summary>
        public Task<IExportProgress> StartExportAsync()
        {
            _exportAutoQaPerformanceEvent = _owner._autoQaPerformanceLogger.StartEvent("Export");

            using var apiScope = _owner._eltador.BeginApiScope();
            if (apiScope.TryGetUpdateIndicatorApi(out var updateIndicatorApi))
            {
                updateIndicatorApi.ShowUpdateIndicator(true);
            }

            IExportProgress exportProgress = new ExportProgressUpdater(_owner);

            return Task.FromResult(exportProgress);
        }

        /// <summary>
        /// Disposes the performance event and hides the indicator. The returned task completes only
        /// once ExportProgress has been cleared on the dispatcher.
        /// </summary>
        public Task FinishExportAsync()
        {
            _exportAutoQaPerformanceEvent?.Dispose();

            using var apiScope = _owner._eltador.BeginApiScope();
            if (apiScope.TryGetUpdateIndicatorApi(out var updateIndicatorApi))
            {
                updateIndicatorApi.ShowUpdateIndicator(false);
            }

            return _owner._dispatcher.InvokeAsync(() =>
            {
                _owner.ExportProgress = null;
            });
        }

        //This OPTIONAL progress reporter allows reporting additional progress messages, e.g. when waiting on Eltador scene update for an arbitrary duration
        private class ExportProgressUpdater(RendererWindowViewModel owner) : IExportProgress
        {
            /// <summary>
            /// A weak handle, so a pending updater does not keep the view model alive; the
            /// finaliser below frees it.
            /// </summary>
            private GCHandle _ownerHandle = GCHandle.Alloc(owner, GCHandleType.Weak);

            ~ExportProgressUpdater() // finaliser is used to free the GC handle without the disposability
            {
                _ownerHandle.Free();
            }

            /// <summary>
            /// Does nothing once the view model has been collected. Otherwise it posts without
            /// awaiting and scales 0–100 into the first 90% of ExportProgress; for example 50
            /// becomes 0.45.
            /// </summary>
            public Task ReportProgressAsync(ProgressInfo progress)
            {
                var target = _ownerHandle.Target;

                if (target is RendererWindowViewModel vm)
                {
                    // Is a live handle, so use it
                    vm._dispatcher.Post(() =>
                    {
                        vm.ExportProgress = (progress.Progress / 100.0 * 0.9, progress.Description);
                    });
                }

                return Task.CompletedTask;
            }

            /// <summary>
            /// Holds nothing to release here, since the handle is freed only by the finaliser.
            /// </summary>
            public ValueTask DisposeAsync()
            {
                return ValueTask.CompletedTask;
            }
        }

        /// <summary>
        /// The order matters: the context is swapped, the scene is rebuilt if needed and fed the
        /// CAD world, site context and section planes are settled, and then the new document's
        /// light preset is applied. After that comes the renderer update, then camera, sun and
        /// linked presets, and finally event subscription for a new scene.
        /// </summary>
        public async Task InitializeContextAsync(ViewportContext context, ViewContent content, bool forceUpdate)
        {
            var currentDocument = _owner._viewportContextProvider.Context?.Document;
            // A different document is detected by reference, so even an equal but distinct
            // document object counts as changed.
            var hasDocumentChanged = !ReferenceEquals(context.Document, currentDocument);
            _owner._viewportContextProvider.Context = context;

            // Holds a completed null result so that the await further down still works when the
            // scene is not rebuilt.
            var siteContextTask = Task.FromResult<Exception?>(null);

            var sceneChanged = false;
            // The scene is rebuilt when none exists, when it was disposed, or when the document
            // changed.
            if (_owner.Scene == null || _owner.Scene.IsDisposed || hasDocumentChanged)
            {
                // The old scene is disposed before its replacement is created and registered as
                // the main scene.
                await (_owner.Scene?.DisposeAsync() ?? ValueTask.CompletedTask);
                try
                {
                    _owner.Scene = _owner._eltadorSceneFactory(_owner._eltador, _owner._rendererLoadTcs.Task, context.Document);
                    _owner.Scene.RegisterAsMainScene();
                    sceneChanged = true;

                    // The lambda reads _owner.Scene when the token fires, so it disposes whichever
                    // scene is current at that moment.
                    _cancellationToken.Register(() => _owner.Scene.DisposeAsync());
                }
                catch (ObjectDisposedException)
                {
                    // When the session was cancelled, a disposal error surfaces as an
                    // OperationCanceledException; otherwise it is rethrown unchanged.
                    _cancellationToken.ThrowIfCancellationRequested();
                    throw;
                }

                // The site context loads on the thread pool while the world update runs. The
                // continuation turns a fault into its inner exception and any other outcome into
                // null, so awaiting it never throws for a load failure.
                siteContextTask = Task.Run(_owner.Scene.SiteContext.LoadFromSceneDocument)
                    .ContinueWith(t => t.Exception?.InnerException, TaskContinuationOptions.ExecuteSynchronously);
            }

            if (content.World != null)
            {
                await _owner.Scene.UpdateCadWorldAsync(content.World, forceUpdate);
            }

            // Cancelling the session ends this wait with an OperationCanceledException, even while
            // loading continues.
            var siteContextError = await siteContextTask.WaitAsync(_cancellationToken);
            if (siteContextError != null)
            {
                _owner._logger.LogException(siteContextError, "Failed to load site context");
            }

            if (content.GlobalSectionPlanes != null)
            {
                // Runs after the scene is set, because SetGlobalSectionPlanesAsync throws when
                // there is no scene.
                await SetGlobalSectionPlanesAsync(content.GlobalSectionPlanes);
            }

            var sceneUpdateProgressReporter = new SceneUpdateProgressReporter(_owner);

            // Handle light preset of newly opened document first since it could override view-specific linked light preset
            if (hasDocumentChanged && context.View != null && _owner._eltadorViewDataManager.TryGetLinkedLightPreset(context.View, out var linkedLightPreset))
            {
                try
                {
                    _owner._lightManagement.ApplyPreset(linkedLightPreset.Id);
                }
                catch (Exception ex)
                {
                    _owner._logger.LogException(ex);
                }
            }

            // A new document or a new scene gets a full update, otherwise only a delta.
            await (hasDocumentChanged || sceneChanged ? _owner.Scene.RendererFullUpdateAsync(sceneUpdateProgressReporter, _cancellationToken) : _owner.Scene.RendererDeltaUpdateAsync(sceneUpdateProgressReporter, _cancellationToken));

            if (content.Camera != null)
            {
                // A new document gets no transition flags, while the same document gets both
                // lower-alpha flags.
                var cameraTransitionFlags = hasDocumentChanged
                    ? CameraTransitionFlags.None
                    : CameraTransitionFlags.LowerPositionAlpha | CameraTransitionFlags.LowerRotationAlpha;
                _owner._cameraSyncState.SetCamera(content.Camera, cameraTransitionFlags);
            }

            // A sun position stored on the view wins over the CAD sun position, and only one of
            // the two is sent.
            if (context.View != null && _owner._eltadorViewDataManager.TryGetSunPosition(context.View, out var viewSunPosition))
            {
                var timeData = ViewSunPositionConverter.ToTimeData(viewSunPosition);
                _owner._sunSettingsUpdater.SendTimeData(timeData, true);
            }
            else if (content.SunPosition != null)
            {
                _owner._sunSettingsUpdater.SendCadSunPosition(content.SunPosition, forceUpdate);
            }

            if (context.View != null)
            {
                // The returned task is not awaited, so initialisation can finish before the visual
                // preset switch completes.
                ApplyLinkedPresetAsync(context.View);
            }

            if (sceneChanged)
            {
                // Subscribed only for a new scene, so a reused scene never gets a second handler.
                // Nothing awaits these updates, so their errors are logged here.
                _owner.Scene.RendererStateInvalidated += (s, e) => ((EltadorScene)s).RendererDeltaUpdateAsync()
                    .ContinueWith(t => _owner.LogSceneUpdateErrors(t.Exception!.Flatten().InnerExceptions), TaskContinuationOptions.OnlyOnFaulted);
            }
        }

        /// <summary>
        /// Switches to the view's linked visual preset, reapplies its linked light preset only when
        /// that preset differs from the active one, and always applies the Visual_Camera settings
        /// group afterwards.
        /// </summary>
        public async Task ApplyLinkedPresetAsync(ICadView view)
        {
            if (_owner._eltadorViewDataManager.TryGetLinkedSettingsName(view, out var visualPresetName))
            {
                await _owner._visualSettingsManager.SetActivePresetByNameAsync(visualPresetName);
            }

            if (_owner._eltadorViewDataManager.TryGetLinkedLightPreset(view, out var linkedLightPreset))
            {
                if (_owner._lightManagement.ActivePreset != linkedLightPreset.Id)
                {
                    _owner._lightManagement.ApplyPreset(linkedLightPreset.Id);
                }
            }

            _owner._rendererSettingsUpdater.Value.ApplySettings(SettingsGroups.Visual_Camera);
        }

        public Task SetAreLiveUpdatesBlockedByCadAsync(bool areLiveUpdatesBlockedByCad)
        {
            // Marshalled to the dispatcher; the task completes after the flag has been set there.
            return _owner._dispatcher.InvokeAsync(() =>
            {
                _owner._liveUpdatesState.AreLiveUpdatesBlockedByCad = areLiveUpdatesBlockedByCad;
            });
        }

        public Task SetAreLiveUpdatesRequestedAsync(bool areLiveUpdatesRequested)
        {
            // Same dispatcher marshalling as the CAD block flag.
            return _owner._dispatcher.InvokeAsync(() =>
            {
                _owner._liveUpdatesState.AreLiveUpdatesRequested = areLiveUpdatesRequested;
            });
        }

        public Task SetBimTrackIssueTransformationAsync(GlmSharp.dmat4 transformation)
        {
            // Narrows the double-precision matrix to float and stores it in shared static state,
            // which OnRenderingSessionEnded resets.
            BimTrackToEltadorConverter.IssueTransformation = transformation.ToFloatMat4();

            return Task.CompletedTask;
        }

        public Task SetCameraAsync(Camera camera)
        {
            // Applies the camera without transition flags.
            _owner._cameraSyncState.SetCamera(camera, CameraTransitionFlags.None);
            return Task.CompletedTask;
        }

        public Task SetCameraSyncStateAsync(bool isActive)
        {
            _owner._cameraSyncState.SyncHostAppToEltadorRequested = isActive;
            return Task.CompletedTask;
        }

        public Task SetGlobalSectionPlanesAsync(GlobalSectionPlanes globalSectionPlanes)
        {
            // Fails until InitializeContextAsync has created a scene.
            var scene = _owner.Scene ?? throw new InvalidOperationException("Viewport context not yet initialised.");

            // Keeps the first six planes in input order and converts each to a vec4.
            // AsImmutableArray wraps the new array without copying it. For example, with 8 planes
            // the first 6 are kept and the warning reports 8.
            scene.SectionPlanes = ImmutableCollectionsMarshal.AsImmutableArray(globalSectionPlanes.SectionPlanes.Take(MaxSectionPlanes).Select(v => (GlmSharp.vec4)v).ToArray());
            if (globalSectionPlanes.SectionPlanes.Length > MaxSectionPlanes)
            {
                _owner._logger.LogWarning($"There are {globalSectionPlanes.SectionPlanes.Length} section planes. Taking the first {MaxSectionPlanes} most important section planes");
            }

            return Task.CompletedTask;
        }

        public Task SetSunPositionAsync(SunPosition sunPosition)
        {
            _owner._sunSettingsUpdater.SendCadSunPosition(sunPosition);
            return Task.CompletedTask;
        }

        public Task SetViewportResolutionAsync(int pixelWidth, int pixelHeight)
        {
            // Cast to double before dividing, so 1920×1080 gives about 1.778. A height of 0 gives
            // infinity, or NaN when the width is also 0.
            _owner._viewportContextProvider.AspectRatio = (double)pixelWidth / pixelHeight;

            return Task.CompletedTask;
        }

        public Task<ViewportSnapshot> CaptureCurrentViewportAsync()
        {
            return Task.FromResult(_owner._viewportSnapshotProvider.CaptureCurrentViewport());
        }

        public Task SetWorldAsync(IFlatWorldHandle world)
        {
            var scene = _owner.Scene ?? throw new InvalidOperationException("Viewport context not yet initialised.");

            // Uses the session token, unlike the update made during initialisation.
            var task = scene.UpdateCadWorldAsync(world, false, _cancellationToken);

            // Logs a faulted update, since callers may never observe the task.
            task.ContinueWith(t => _owner._logger.LogException(t.Exception.InnerException), TaskContinuationOptions.OnlyOnFaulted);

            // The caller waits for the update only when the current CAD execution context asks for
            // it; otherwise the update continues in the background.
            return CadExecutionContext.Current.WaitForWorldUpdate ? task : Task.CompletedTask;
        }

        //Takes properties from main progress (e.g. world scene, vray scene) and surfaces them as the visible export percentage
        private class SceneUpdateProgressReporter(RendererWindowViewModel owner) : IProgress<double>
        {
            public void Report(double value)
            {
                // Values below 1 map into the last 10% with the scene-loading title, so 0.5
                // becomes 0.95. A value of 1 or more clears ExportProgress.
                owner._dispatcher.Post(() => owner.ExportProgress = value < 1.0 ? (0.9 + value * 0.1, Localization.Commands.VraySceneExport_Progress_LoadingSceneData_Title) : null);
            }
        }
    }
}
