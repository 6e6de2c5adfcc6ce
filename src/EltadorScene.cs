/*
 * Builds a scene for one CAD document from four child layers (assets, CAD world, site context,
 * thermal comfort) and feeds CAD world states into the CAD world and asset layers.
 * UpdateCadWorldAsync serializes updates through a one-permit semaphore. While live updates are
 * off and not overridden, it parks the newest handle as pending, and re-enabling live updates
 * applies that handle. Applying a handle builds a delta from a best-matching earlier handle, or
 * falls back to a full snapshot; asset tags load first, then the layers update and the new state
 * is stored and announced through FlatWorldHandle. The scene also forwards paper model and
 * favorite view changes, routes log events to per-area loggers, tracks the hovered item and raises
 * a static event for the main scene's renderer updates.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Eltador.Cad.Documents;
using Eltador.Cad.ExportedWorld;
using Eltador.Cad.FlatWorld;
using Eltador.Localization;
using Eltador.SceneModel;
using Eltador.ViewModels.Assets;
using Eltador.ViewModels.PaperModel;
using Eltador.ViewModels.SiteContext;
using Eltador.ViewModels.ViewManagement;
using Eltador.ViewModels.WorldTransfer;
using Eltador.RendererApi;
using Eltador.ViewModels.BuildingPerformance;
using Eltador.ViewModels.Renderer;
using ContentId = Eltador.Cad.FlatWorld.FlatWorldContentId;
using ContentInstanceId = Eltador.Cad.FlatWorld.FlatWorldContentInstanceId;
using MaterialId = Eltador.Cad.FlatWorld.FlatWorldMaterialId;

namespace Eltador.ViewModels
{
    public class EltadorScene : Scene
    {
        /// <summary>
        /// One permit, taken by both UpdateCadWorldAsync and the resume path, so only one CAD world
        /// update is applied at a time.
        /// </summary>
        private readonly SemaphoreSlim _updateSemaphore = new(1, 1);
        /// <summary>
        /// Cancelled on disposal and linked into every update's token, so waits and in-flight
        /// applies stop.
        /// </summary>
        private readonly CancellationTokenSource _disposeCTS = new();

        private readonly Func<LogArea, ILogger> _loggerFactory;
        private readonly IPaperModelFilterProvider _paperModelFilterProvider;
        private readonly IAssetLibrarySourceState _assetLibrarySourceState;
        private readonly ILiveUpdatesState _liveUpdatesState;
        private readonly IFavoriteViewProvider _favoriteViewProvider;
        private readonly ILogger _logger;

        private IDisposable? _assetsSourceStateRegistration;

        /// <summary>
        /// Starts as the default struct with a null WorldHandle, which sends the first update down
        /// the full-snapshot path.
        /// </summary>
        private CadWorldState _currentCadState;
        /// <summary>
        /// Newest handle held back while live updates are off; the resume path claims it with
        /// Interlocked.CompareExchange.
        /// </summary>
        private IFlatWorldHandle? _pendingWorldHandle;

        public AssetsLayer Assets { get; }
        public CadWorldLayer CadWorld { get; }
        public SiteContextLayer SiteContext { get; }
        public ThermalComfortLayer ThermalComfort { get; }
        public InteractiveSceneItem? MouseOverItem { get; private set; }
        public PaperModelMode PaperModelMode => _paperModelFilterProvider.Mode;
        public ICadDocument Document { get; }

        public IFlatWorldHandle? FlatWorldHandle => _currentCadState.WorldHandle;

        /// <summary>
        /// Static, so it is shared by all scenes; it is raised only for a scene that has called
        /// RegisterAsMainScene.
        /// </summary>
        public static event EventHandler<RendererUpdateEventArgs>? MainSceneRendererUpdateStarting;

        public EltadorScene(
            IEltadorInstance eltador,
            Task eltadorLoadTask,
            ICadDocument document,
            Func<EltadorScene, AssetsLayer> assetsLayerFactory,
            Func<EltadorScene, CadWorldLayer> cadLayerFactory,
            Func<EltadorScene, SiteContextLayer> siteContextLayerFactory,
            Func<EltadorScene, ThermalComfortLayer> thermalComfortLayerFactory,
            IPaperModelFilterProvider paperModelFilterProvider,
            IAssetLibrarySourceState assetLibrarySourceState,
            ILiveUpdatesState liveUpdatesState,
            IFavoriteViewProvider favoriteViewProvider,
            ILoggerFactory loggerFactory
        ) : base(eltador, eltadorLoadTask)
        {
            Name = $"{nameof(EltadorScene)} for '{document.Name}'";
            // Per-area loggers are set up only when the global level is Debug or more verbose;
            // otherwise _loggerFactory is left unassigned.
            if (loggerFactory.GlobalLogLevel <= LogLevel.Debug)
            {
                ConcurrentDictionary<LogArea, ILogger> loggers = [];
                // Caches one logger per area, named "Scene." followed by the area, so each area
                // creates its logger once.
                _loggerFactory = area => loggers.GetOrAdd(area, a => loggerFactory.CreateLogger($"Scene.{a}"));
                IsLoggingEnabled = true;
            }

            _logger = loggerFactory.CreateLogger(nameof(EltadorScene));

            Document = document;

            _paperModelFilterProvider = paperModelFilterProvider;
            // The handler is built weakly from this scene; the callback given to Build receives
            // the built handler and detaches it from StateChanged.
            _paperModelFilterProvider.StateChanged +=
                WeakEventHandler.Build(OnPaperModelGlobalStateChanged, this, handler =>
                {
                    _paperModelFilterProvider.StateChanged -= handler;
                });
            _assetLibrarySourceState = assetLibrarySourceState;
            _liveUpdatesState = liveUpdatesState;
            // Only changes to LiveUpdatesEnabled are routed to OnLiveUpdatesChanged.
            PropertyChangedWeakEventManager.AddHandler(_liveUpdatesState, OnLiveUpdatesChanged, this,
                nameof(ILiveUpdatesState.LiveUpdatesEnabled));

            _favoriteViewProvider = favoriteViewProvider;
            // Copied now and copied again each time FavoriteViews changes.
            Views = _favoriteViewProvider.FavoriteViews;
            PropertyChangedWeakEventManager.AddHandler(_favoriteViewProvider, (s, e) =>
                {
                    Views = _favoriteViewProvider.FavoriteViews;
                },
                this,
                nameof(IFavoriteViewProvider.FavoriteViews));

            // Each factory receives this scene, so the layers are created after Document and the
            // providers are set; Children keeps this order.
            Assets = assetsLayerFactory(this);
            CadWorld = cadLayerFactory(this);
            SiteContext = siteContextLayerFactory(this);
            ThermalComfort = thermalComfortLayerFactory(this);

            Children.AddRange([Assets, CadWorld, SiteContext, ThermalComfort]);
        }

        internal void RegisterAsMainScene()
        {
            // A non-null registration is what OnUpdateStarting uses to recognise the main scene.
            _assetsSourceStateRegistration = _assetLibrarySourceState.RegisterAssetsLayer(Assets);
        }

        internal void OnMaterialWarning(Material material, Exception ex)
        {
            _logger.LogException(ex, $"Warning generated while creating material '{material.Name}'", LogLevel.Warning);
        }

        static EltadorScene()
        {
            // A single static handler serves every scene and forwards only updates of the main
            // scene.
            RendererUpdateStarting += OnUpdateStarting;
        }

        private void OnPaperModelGlobalStateChanged(object? sender, EventArgs e)
        {
            var mode = PaperModelMode;
            // Groups every descendant's paper model change into one batch.
            using var _ = BeginBatchUpdate();
            foreach (var item in GetDescendants(this).OfType<IPaperModelItem>())
                item.OnPaperModelGlobalStateChanged(mode);
        }

        private void OnLiveUpdatesChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (_liveUpdatesState.LiveUpdatesEnabled)
            {
                // The handle is captured now so it is applied only if still pending once the
                // semaphore is held. For example, if A is captured and UpdateCadWorldAsync then
                // parks B, CompareExchange finds B, not A, and returns.
                var handle = _pendingWorldHandle;
                if (handle is not null)
                    _ = ApplyPendingUpdateAsync();

                async Task ApplyPendingUpdateAsync()
                {
                    // A cancelled wait throws here, before the try, so the semaphore is not
                    // released without having been taken.
                    await _updateSemaphore.WaitAsync(_disposeCTS.Token);
                    try
                    {
                        if (Interlocked.CompareExchange(ref _pendingWorldHandle, null, handle) != handle)
                            return;

                        await ApplyCadWorldUpdateAsync(handle, _disposeCTS.Token);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogException(ex, "Failed to apply CAD world update after resuming live updates.", LogLevel.Error);
                    }
                    finally
                    {
                        _updateSemaphore.Release();
                    }
                }
            }
        }

        /// <summary>
        /// Updates the CAD world state of this scene. Can effectively be called once for each
        /// update received from the active CAD application.
        /// </summary>
        /// <param name="worldHandle">A handle to the new CAD world state.</param>
        /// <param name="overrideLiveUpdatesState">
        /// (optional) Overrides the behavior of throttling updates depending on
        /// <see cref="ILiveUpdatesState.LiveUpdatesEnabled"/>. Set this to true only if you absolutely have to
        /// apply the update immediately. This should only be used if this scene does not allow the user
        /// to control its live update behavior.
        /// </param>
        /// <param name="cancellationToken">(optional) Allows to stop overly slow updates.</param>
        public async Task UpdateCadWorldAsync(IFlatWorldHandle worldHandle, bool overrideLiveUpdatesState,
            CancellationToken cancellationToken = new())
        {
            using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _disposeCTS.Token);

            // The linked token lets either the caller or disposal cancel both the wait and the
            // apply.
            await _updateSemaphore.WaitAsync(cts.Token);
            try
            {
                // A handle already shown needs no work and must not be stored as pending. The CAD is
                // back at the shown state, so nothing held back earlier may be applied on resume.
                if (_currentCadState.WorldHandle == worldHandle)
                {
                    _pendingWorldHandle = null;
                    return;
                }

                // The newest handle overwrites any earlier pending one; overrideLiveUpdatesState
                // applies at once even with live updates off.
                if (!_liveUpdatesState.LiveUpdatesEnabled && !overrideLiveUpdatesState)
                {
                    _pendingWorldHandle = worldHandle;
                    return;
                }
                else
                {
                    // Cleared so an older held-back handle cannot be applied later by the resume
                    // path, after this newer one.
                    _pendingWorldHandle = null;
                }

                // Failures and cancellations propagate to the caller; the finally still releases
                // the semaphore.
                await ApplyCadWorldUpdateAsync(worldHandle, cts.Token);
            }
            finally
            {
                _updateSemaphore.Release();
            }
        }

        protected override async Task DisposeInternalAsync()
        {
            // Ordered so that the main-scene registration ends first and in-flight updates are
            // cancelled before base disposal. The token source and semaphore are disposed only
            // afterwards.
            _assetsSourceStateRegistration?.Dispose();
            _disposeCTS.Cancel();
            await base.DisposeInternalAsync();
            _disposeCTS.Dispose();
            _updateSemaphore.Dispose();
        }

        private async Task ApplyCadWorldUpdateAsync(IFlatWorldHandle worldHandle, CancellationToken cancellation)
        {
            // Guards the resume path too, which does not check for an unchanged handle before
            // calling here.
            if (worldHandle == _currentCadState.WorldHandle)
                return;

            // The batch scope spans the awaits, so all layer changes from one update are grouped.
            using var batchUpdateScope = BeginBatchUpdate();
            // With no handle shown yet there is nothing to diff against; a null best match also
            // falls back to the full snapshot.
            var refWorldHandle = _currentCadState.WorldHandle is not null
                ? await worldHandle.PickBestMatchAsync(_currentCadState.WorldHandle).WaitAsync(cancellation)
                : null;
            if (refWorldHandle is not null)
            {
                // The delta is taken from the reference handle and applied to the stored snapshot.
                // Added ids come from the keys of the delta's new snapshot, and removed ids from
                // its removal lists.
                var delta = await worldHandle.GetWorldDeltaFromAsync(refWorldHandle).WaitAsync(cancellation);
                var snapshot = delta.ApplyTo(_currentCadState.WorldSnapshot);
                var update = new CadUpdate
                {
                    PreviousSnapshot = _currentCadState.WorldSnapshot,
                    CurrentSnapshot = snapshot,
                    AddedContents = [..delta.NewSnapshot.Contents.Keys],
                    AddedInstances = [..delta.NewSnapshot.Instances.Keys],
                    AddedMaterials = [..delta.NewSnapshot.Materials.Keys],
                    RemovedContents = [..delta.RemovedContents],
                    RemovedInstances = [..delta.RemovedInstances],
                    RemovedMaterials = [..delta.RemovedMaterials],
                };

                // Asset tags are loaded before either layer applies the update, as for a snapshot,
                // so a cancelled or failed load leaves both layers at the stored state.
                await Assets.LoadUncachedAssetTagsAsync(snapshot, cancellation);
                // Item errors are logged rather than thrown, so the asset layer still receives the
                // update when the CAD layer reports errors.
                ReportCadDataErrors(CadWorld.ApplyCadUpdate(update));
                ReportCadDataErrors(Assets.ApplyCadUpdate(update));

                // Stored only after both layers applied; a cancellation or failure before this
                // leaves the stored state unchanged.
                StoreCadState(new(worldHandle, snapshot));
            }
            else
            {
                // Full-snapshot path used when no reference handle is available.
                var snapshot = await worldHandle.GetWorldSnapshotAsync().WaitAsync(cancellation);

                await Assets.LoadUncachedAssetTagsAsync(snapshot, cancellation);

                ApplySnapshot(new(worldHandle, snapshot));
            }
        }

        private void ApplySnapshot(CadWorldState state)
        {
            // We have to be smart about warnings here. Otherwise we might get the same warning log for
            // each update we receive from the CAD.

            // Apply the state update.
            if (state.WorldHandle != _currentCadState.WorldHandle)
            {
                // Reached from ApplyCadWorldUpdateAsync and from RestoreTo; the handle check makes
                // a repeat state a no-op.
                ReportCadDataErrors(CadWorld.ApplyCadUpdate(state.WorldSnapshot));
                ReportCadDataErrors(Assets.ApplyCadUpdate(state.WorldSnapshot));

                StoreCadState(state);
            }
        }

        private void ReportCadDataErrors(IEnumerable<Exception> errors)
        {
            // Each error is logged on its own at Error level.
            foreach (var error in errors)
            {
                _logger.LogException(error, "An error prevented a CAD item from being created.", LogLevel.Error);
            }
        }

        private void StoreCadState(CadWorldState state)
        {
            _currentCadState = state;
            // FlatWorldHandle is read from the stored state, so it is announced here whenever that
            // state changes.
            OnPropertyChanged(nameof(FlatWorldHandle));
        }

        public ICadWorldState GetCadWorldState()
        {
            // Returns a boxed copy of the struct; RestoreTo can later reapply it to any scene.
            return _currentCadState;
        }

        protected override void OnLogEvent(LogArea area, string message, IEnumerable<SceneItem>? items = null)
        {
            // At Trace level with items, the message and each item's LogDescription are joined
            // with newlines: message "M" with two items gives "M\n" plus the two descriptions on
            // their own lines.
            var logger = _loggerFactory(area);
            if (logger.IsEnabled(LogLevel.Trace) && items != null)
            {
                const string lineSeparator = "\n";
                List<string> lines = [message];
                lines.AddRange(items.Select(i => i.LogDescription));
                message = string.Join(lineSeparator, CollectionsMarshal.AsSpan(lines));
            }

            logger.LogInformation(message);
        }

        protected override void OnRendererMouseInteraction(InteractiveSceneItem item,
            EntityInteractionEventKind change, EltadorAPI.EntityMouseInteractionParams interactionParams)
        {
            // Other interaction kinds are ignored; any exit clears MouseOverItem, whichever item
            // was stored.
            switch (change)
            {
                case EntityInteractionEventKind.MouseEntered:
                    MouseOverItem = item;
                    OnPropertyChanged(nameof(MouseOverItem));
                    break;
                case EntityInteractionEventKind.MouseExited:
                    MouseOverItem = null;
                    OnPropertyChanged(nameof(MouseOverItem));
                    break;
            }
        }

        protected override IDisposable OnDragSelectionUpdateReceived(DragSelectionEventArgs e)
        {
            // The caller disposes the returned batch scope when it finishes handling the drag
            // selection.
            return BeginBatchUpdate();
        }

        private static void OnUpdateStarting(object? sender, RendererUpdateEventArgs e)
        {
            // The property pattern reads the private registration field, so only a scene
            // registered as main passes.
            if (e.Scene is EltadorScene { _assetsSourceStateRegistration: not null })
            {
                MainSceneRendererUpdateStarting?.Invoke(sender, e);
            }
        }

        /// <summary>
        /// Carries both snapshots and the ids added and removed between them to a layer's
        /// ApplyCadUpdate.
        /// </summary>
        public readonly struct CadUpdate
        {
            public required FlatWorldSnapshot CurrentSnapshot { get; init; }
            public required FlatWorldSnapshot PreviousSnapshot { get; init; }

            public required ImmutableArray<MaterialId> AddedMaterials { get; init; }
            public required ImmutableArray<ContentId> AddedContents { get; init; }
            public required ImmutableArray<ContentInstanceId> AddedInstances { get; init; }

            public required ImmutableArray<MaterialId> RemovedMaterials { get; init; }
            public required ImmutableArray<ContentId> RemovedContents { get; init; }
            public required ImmutableArray<ContentInstanceId> RemovedInstances { get; init; }
        }

        /// <summary>
        /// Exposes a stored CAD state so callers can reapply it without seeing its snapshot.
        /// </summary>
        public interface ICadWorldState
        {
            IFlatWorldHandle? WorldHandle { get; }
            void RestoreTo(EltadorScene targetScene);
        }

        /// <summary>
        /// Pairs a handle with the snapshot already built for it, letting RestoreTo skip fetching
        /// and diffing.
        /// </summary>
        private readonly struct CadWorldState(
            IFlatWorldHandle worldHandle,
            FlatWorldSnapshot worldSnapshot)
            : ICadWorldState
        {
            public IFlatWorldHandle WorldHandle { get; } = worldHandle;
            public FlatWorldSnapshot WorldSnapshot { get; } = worldSnapshot;

            public void RestoreTo(EltadorScene targetScene)
            {
                // Reuses the stored snapshot as is, without loading asset tags first as the update
                // paths do.
                targetScene.ApplySnapshot(this);
            }
        }
    }
}
