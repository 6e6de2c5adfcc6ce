using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Eltador.Collections;
using Eltador.Localization;
using Eltador.Progress;
using Eltador.RendererApi;
using Eltador.SceneModel;
using Eltador.ViewModels.Assets;
using Eltador.ViewModels.Renderer;
using Eltador.ViewModels.Settings;
using Autofac;
using SkiaSharp;
using Eltador.FeatureFlags;

namespace Eltador.ViewModels.RendererAssetLibrary;

public sealed class MultiAssetPlacementControlsViewModel : ObservableObject, IMultiAssetPlacementControls, IWeakSubscriptionLifetime, IDisposable
{
    private const float RectangleWidthScale = 0.31415927f;
    private const int DebounceIntervalMilliseconds = 500;

    private readonly ObservableCollection<MultiAssetPlacementItemViewModel> _selectedVariants = new ObservableCollection<MultiAssetPlacementItemViewModel>();
    private readonly IDispatcher _dispatcher;
    private readonly IRendererProgressOverlay _progressOverlay;
    private readonly Debouncer _distributionParametersDebouncer;
    private readonly Debouncer _brushDistributionDebouncer;
    private readonly SemaphoreSlim _updateDistributionSemaphore = new SemaphoreSlim(initialCount: 1, maxCount: 1)
;
    private readonly IMultiAssetPlacementManager _assetPlacementManager;
    /// <summary>
    ///   Gets a value indicating whether an area in the scene is currently selected for asset distribution.
    /// </summary>
    public bool IsActiveArea => _assetDistributionEvent?.IsAreaSelected ?? false;

    /// <summary>
    ///   Gets a value indicating whether the brush is active.
    /// </summary>
    public bool IsBrushActive => Scene.IsBrushActive;

    /// <summary>
    /// Notifies about an operation failure.
    /// </summary>
    public event EventHandler<MultiAssetErrorEventArgs>? OperationFailed;

    /// <summary>
    /// Notifies that the operation has been terminated.
    /// </summary>
    public event EventHandler? Terminated;

    /// <summary>
    /// Null until a placement session starts and reset to null when the active tool changes away.
    /// </summary>
    private PlaceholderDistributionEventArgs? _assetDistributionEvent = null!;
    private bool _pendingRangeSelection;
    private bool _pendingConfirmation;
    private bool _pendingDistributionUpdate;
    private bool _pendingBrushDistribution;
    private bool _disposed;
    private Task? _generateAssetDistributionTask;
    private CancellationTokenSource? _cancelAssetPreviewProcess;
    private Task? _assetPreviewTask;
    private CancellationTokenSource? _cancelOnRegenerate;
    private bool _shouldRegenerateAssetDistribution;

    /// <summary>
    /// Gets a value indicating whether a distribution area is selected.
    /// </summary>
    public bool AreaIsSelected
    {
        get => _areaIsSelected;
        private set => SetProperty(ref _areaIsSelected, value);
    }

    /// <summary>
    /// Gets the <see cref="AssetDistributionState"/> of the current layer.
    /// </summary>
    public AssetDistributionState AssetDistributionState => Scene.Assets.AssetDistributionState;

    /// <summary>
    /// Gets a value indicating whether the domain should confirm the brush stroke.
    /// </summary>
    public bool HasPendingBrushDistributionData => _pendingBrushDistribution;

    /// <summary>
    /// Gets a value indicating whether the layer still has unsaved data.
    /// </summary>
    public bool HasUnsavedDistributionData => AssetDistributionState is AssetDistributionState.Generating or AssetDistributionState.PendingDistribution;

    /// <summary>
    /// Gets a value indicating whether the asset preview generation is running.
    /// </summary>
    public bool PreviewGenerationIsRunning => _assetPreviewTask?.IsCompleted is false;

    /// <summary>
    /// Gets a value indicating whether preview generation can be triggered.
    /// </summary>
    /// <remarks>
    ///   Although a specific area does not need to be selected while the brush is active,
    ///   it does require asset distribution to have already been rendered.
    /// </remarks>
    public bool CanPreviewAssetDistribution => Scene.IsBrushActive
        ? HasPendingBrushDistributionData
        : !_pendingDistributionUpdate && AssetDistributionState == AssetDistributionState.PendingDistribution;

    /// <summary>
    ///   Gets a value that indicates whether there are no assets selected.
    /// </summary>
    public bool ShowRequirementsHint => !SelectedVariants.Any();

    /// <summary>
    /// Gets the asset that the layer uses for distribution.
    /// </summary>
    public IReadOnlyObservableCollection<MultiAssetPlacementItemViewModel> SelectedVariants { get; }

    /// <summary>
    /// Gets or sets a value indicating how areas are selected for asset distribution.
    /// </summary>
    public MultiAssetPlacementAreaSelectionMethod AreaSelectionMethod
    {
        get => Scene.DistributionAreaType;
        set
        {
            if (Scene.DistributionAreaType != value)
            {
                // Toggling only between Rectangle and Brush keeps the current preview; every other
                // change of method forces a new distribution so placeholders match the new area
                // type.
                bool shouldInvalidatePreview = !(Scene.DistributionAreaType is MultiAssetPlacementAreaSelectionMethod.Rectangle
                    && value is MultiAssetPlacementAreaSelectionMethod.Brush
                    || Scene.DistributionAreaType is MultiAssetPlacementAreaSelectionMethod.Brush
                    && value is MultiAssetPlacementAreaSelectionMethod.Rectangle);

                // Clearing happens before the area type is assigned, because the check reads the
                // old method; moving it after the assignment would test the new value instead.
                if (Scene.DistributionAreaType == MultiAssetPlacementAreaSelectionMethod.Rectangle && value != MultiAssetPlacementAreaSelectionMethod.Brush)
                {
                    // When switching from Rectangle to any method, preview assets might be
                    // the only assets in the scene, which would result in the corresponding
                    // native limits to not work since the Renderer asset base path doesn't
                    // reflect the corresponding asset path but the one for the temporary ones.

                    Scene.Assets.ClearSelectedAssetsFromRenderer();
                }

                Scene.DistributionAreaType = value;
                RaisePropertyChanged(nameof(AreaSelectionMethod));
                RaisePropertyChanged(nameof(IsBrushActive));

                if (shouldInvalidatePreview)
                {
                    OnDistributionUpdateRequested();
                }
            }
        }
    }

    private MultiAssetPlacementDistributionType _distributionType = MultiAssetPlacementDistributionType.Distributed;

    /// <summary>
    /// Gets or sets the <see cref="MultiAssetPlacementDistributionType"/>.
    /// </summary>
    public MultiAssetPlacementDistributionType DistributionType
    {
        get => _distributionType;
        set => SetDistributionProperty(ref _distributionType, value);
    }
    
    /// <summary>
    /// Gets the random scaling.
    /// </summary>
    public DistributionProperty RandomScaling { get; }
    
    /// <summary>
    /// Gets the random tilt angle.
    /// </summary>
    public DistributionProperty RandomTiltAngle { get; }

    private bool _areaIsSelected = false;
    private bool _avoidOverlap = false;

    /// <summary>
    /// Gets or sets a value indicating whether the layer positions and orients assets so they do not overlap.
    /// This parameter takes effect only when the value of <see cref="DistributionType"/> is <see cref="MultiAssetPlacementDistributionType.Distributed"/>.
    /// </summary>
    public bool AvoidOverlap
    {
        get => _avoidOverlap;
        set => SetDistributionProperty(ref _avoidOverlap, value);
    }

    private float _distributionDensity = .5f;

    /// <summary>
    /// Gets or sets the distribution density.
    /// This parameter takes effect only when the value of <see cref="DistributionType"/> is <see cref="MultiAssetPlacementDistributionType.Random"/> or <see cref="MultiAssetPlacementDistributionType.Distributed"/>.
    /// </summary>
    public float DistributionDensity
    {
        get => _distributionDensity;
        set => SetDistributionProperty(ref _distributionDensity, value);
    }

    private bool _useRandomRotation = true;

    /// <summary>
    /// Gets or sets a value indicating whether the layer assigns random Z-axis rotations to each asset. 
    /// This parameter takes effect only when the value of <see cref="DistributionType"/> is <see cref="MultiAssetPlacementDistributionType.Random"/> or <see cref="MultiAssetPlacementDistributionType.Distributed"/>.
    /// </summary>
    public bool UseRandomRotation
    {
        get => _useRandomRotation;
        set => SetDistributionProperty(ref _useRandomRotation, value);
    }

    /// <summary>
    /// Gets or sets the rectangular area width proportion relative to the path length.
    /// </summary>
    /// <see cref="EltadorScene.DistributionAreaRectangleWidth" />.
    public float RectangularAreaWidthProportion
    {
        // The scene stores the width already multiplied by RectangleWidthScale; dividing recovers
        // the proportion, e.g. a stored width of 0.31415927 reads as 1.
        get => Scene.DistributionAreaRectangleWidth / RectangleWidthScale;
        set
        {
            // Changes below 0.0001 are treated as equal to avoid regenerating on float noise from
            // the UI.
            if (Math.Abs(RectangularAreaWidthProportion - value) > 0.0001)
            {
                Scene.DistributionAreaRectangleWidth = value * RectangleWidthScale;
                RestartDistributionParametersChangedTimer();
            }
        }
    }

    /// <summary>
    ///   Gets or sets the brush area radius, in physical units.
    /// </summary>
    /// <seealso cref="EltadorScene.BrushRadius"/>.
    public float BrushRadius
    {
        get => Scene.BrushRadius;
        set
        {
            if (Math.Abs(Scene.BrushRadius - value) > 0.0001)
            {
                Scene.BrushRadius = value;
                RaisePropertyChanged();
            }
        }
    }

    private bool _isPreviewActive;

    /// <summary>
    ///   Gets a value indicating whether the asset preview is active.
    /// </summary>
    public bool IsPreviewActive
    {
        get => _isPreviewActive;
        private set => SetProperty(ref _isPreviewActive, value);
    }

    /// <summary>
    /// Gets the scene this layer is associated with.
    /// </summary>
    public EltadorScene Scene { get; }

    public MultiAssetPlacementControlsViewModel(EltadorScene scene, IRendererProgressOverlay progressOverlay, IMultiAssetPlacementManager assetPlacementManager, IAssetModificator assetModificator, IDispatcher dispatcher)
    {
        Scene = scene;
        _progressOverlay = progressOverlay;
        _assetPlacementManager = assetPlacementManager;
        _assetPlacementManager.Clear();
        _assetPlacementManager.VariantsReplaced += AssetPlacementManager_VariantsReplaced;
        SelectedVariants = new Eltador.Collections.ReadOnlyObservableCollection<MultiAssetPlacementItemViewModel>(_selectedVariants);
        _selectedVariants.CollectionChanged += OnSelectedAssetsChanged;
        PropertyChangedWeakEventManager.AddHandler(Scene.Assets, OnAssetsLayerPropertyChanged, this);

        _distributionParametersDebouncer = new Debouncer(DistributionParametersChangedTimer_OnTick, DebounceIntervalMilliseconds);
        _brushDistributionDebouncer = new Debouncer(BrushAreaChanged_OnTick, DebounceIntervalMilliseconds);
        _dispatcher = dispatcher;
       
        RandomTiltAngle = new DistributionProperty(assetModificator.AssetTransformationCapabilities.ArbitraryMatrix);
        RandomScaling = new DistributionProperty(assetModificator.AssetTransformationCapabilities.ArbitraryMatrix);
        PropertyChangedWeakEventManager.AddHandler(RandomTiltAngle, (sender, args) => RestartDistributionParametersChangedTimer(), this);
        PropertyChangedWeakEventManager.AddHandler(RandomScaling, (sender, args) => RestartDistributionParametersChangedTimer(), this);
    }

    private void BrushAreaChanged_OnTick()
    {
        if (_disposed)
        {
            return;
        }

        _brushDistributionDebouncer.Stop();

        // The brush has pending data only while placeholders exist in the scene; an empty stroke
        // leaves nothing to preview or confirm.
        _pendingBrushDistribution = Scene.ArePlaceholdersPresent();
        RaisePropertyChanged(nameof(CanPreviewAssetDistribution));
        RaisePropertyChanged(nameof(HasPendingBrushDistributionData));
        RaisePropertyChanged(nameof(HasUnsavedDistributionData));
    }

    private void RestartBrushDistributionChanged()
    {
        // Brush updates are ignored while a confirmation is running, so they cannot reschedule
        // work during the commit.
        if (_pendingConfirmation)
        {
            return;
        }

        _brushDistributionDebouncer.Debounce();
    }

    private void OnAssetsLayerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Leaving the multi-asset tool completes the session; entering it opens a new one.
        if (e.PropertyName == nameof(EltadorScene.Assets.ActiveTool))
        {
            if (Scene.Assets.ActiveTool is AssetInteractionTool.MultiAssetPlacement)
            {
                InitializeMultiAssetPlacementSession();
            }
            else
            {
                CompletePlaceholderDistribution();
            }
        }

        if (e.PropertyName == nameof(EltadorScene.Assets.AssetDistributionState))
        {
            RaisePropertyChanged(nameof(AssetDistributionState));
            RaisePropertyChanged(nameof(HasUnsavedDistributionData));
            RaisePropertyChanged(nameof(HasPendingBrushDistributionData));
            RaisePropertyChanged(nameof(CanPreviewAssetDistribution));
        }
    }

    private void InitializeMultiAssetPlacementSession()
    {
        _assetDistributionEvent = Scene.Assets.BeginMultiAssetPlacement();
        _assetDistributionEvent.Subscribe(new PlaceholderDistributionObserver(owner: this));

        if (IsBrushActive)
        {
            RestartDistributionParametersChangedTimer();
        }

        RaisePropertyChanged(nameof(AreaSelectionMethod));
        RaisePropertyChanged(nameof(RectangularAreaWidthProportion));
    }

    private class PlaceholderDistributionObserver(MultiAssetPlacementControlsViewModel owner) : IObserver<bool>
    {
        public void OnCompleted() { }

        public void OnError(Exception error) { }

        public void OnNext(bool value) => owner.OnDistributionAreaUpdate();
    }

    private void OnDistributionAreaUpdate()
    {
        // Always notify that this value may have changed.
        // This value is updated prior to a distribution having been already started,
        // so a UI refresh is sometimes needed to reflect the actual state.

        RaisePropertyChanged(nameof(ShowRequirementsHint));
        // This value can change in some cases, e.g. if the user deletes the selected area during the preview.
        RaisePropertyChanged(nameof(CanPreviewAssetDistribution));

        if (Scene.IsBrushActive)
        {
            // With the brush, losing the active area schedules a new distribution, while a newly
            // active area closes any open preview first.
            if (!IsActiveArea)
            {
                RestartDistributionParametersChangedTimer();
            }
            else
            {
                // The returned task is not awaited; the handler continues straight on to the brush
                // debounce.
                DeactivateAssetPreviewAsync();
            }

            RestartBrushDistributionChanged();
        }
        // If the user completes a selection, it means the parameters may already be right,
        // so no delay should be needed beyond the distribution generation.
        else
        {
            RestartDistributionParametersChangedTimer();
        }
    }

    /// <summary>
    /// Clears the state defined by this class.
    /// </summary>
    private void CompletePlaceholderDistribution()
    {
        _assetDistributionEvent?.Complete();
        _assetDistributionEvent = null;
    }

    public Task RegeneratePlacementAsync()
    {
        _shouldRegenerateAssetDistribution = true;
        OnDistributionUpdateRequested();
        return _generateAssetDistributionTask;
    }

    public Task ExecuteIfDistributionGenerationIsOngoingAsync(Func<Task, Task> onAssetDistributionOngoingTask)
    {
        var generateAssetDistributionTask = _generateAssetDistributionTask;
        if (generateAssetDistributionTask is null)
            return Task.CompletedTask;

        return onAssetDistributionOngoingTask(generateAssetDistributionTask);
    }

    public Task ConfirmPlacementAsync()
    {
        // Set before the background work so parameter and brush debounces are ignored while
        // confirming; the finally always clears it again.
        _pendingConfirmation = true;
        return Task.Run(async () =>
            {
                try
                {
                    // Confirmation waits for any running generation so it commits the latest
                    // placeholders instead of a half-built set.
                    if (_generateAssetDistributionTask is not null)
                    {
                        await _generateAssetDistributionTask;
                    }

                    await DeactivateAssetPreviewAsync();
                    ClearSelectedArea();
                    Scene.Assets.ConfirmPendingAssetDistributionPlacement();
                }
                finally
                {
                    _pendingConfirmation = false;
                    _pendingBrushDistribution = false;

                    // With the rectangle method a fresh distribution is requested after
                    // confirming; with the brush, new strokes drive the next update.
                    if (!Scene.IsBrushActive)
                    {
                        RestartDistributionParametersChangedTimer();
                    }

                    RaisePropertyChanged(nameof(CanPreviewAssetDistribution));
                }
            });
    }

    public Task DiscardPlacementAsync()
    {
        return Task.Run(async () =>
            {
                // Only cancels and waits when a generation is still in flight; its cancellation is
                // swallowed inside the generation task, so awaiting it here does not throw.
                if (_cancelOnRegenerate is not null)
                {
                    _cancelOnRegenerate.Cancel();

                    if (_generateAssetDistributionTask is not null)
                    {
                        await _generateAssetDistributionTask;
                    }
                }

                Scene.Assets.ClearPendingAssetDistributionPlaceholders();
                ClearSelectedArea();
                _pendingBrushDistribution = false;
            });
    }

    /// <summary>
    /// Activates the asset distribution preview, creating temporary models if necessary.
    /// </summary>
    public Task ActivateAssetPreviewAsync()
    {
        // The task is stored before IsPreviewActive is set, so PreviewGenerationIsRunning and
        // cancellation already see the running task.
        _assetPreviewTask = InternalActivateAssetPreviewAsync();
        IsPreviewActive = true;
        return _assetPreviewTask;
    }

    private async Task InternalActivateAssetPreviewAsync()
    {
        var cts = _cancelAssetPreviewProcess = new CancellationTokenSource();
        var assetDownloadProgressInfo = new ProgressInfo();

        try
        {
            IsPreviewActive = true;
            await Scene.Assets.PreviewPlacementAssetsAsync(
                () =>
                {
                    assetDownloadProgressInfo.SetIndeterminate(Eltador.Localization.Assets.Placement_MultiAssetPlacement_AssetDownload_Title);
                    // Hands the overlay the same source used for the preview, so cancelling from
                    // the overlay stops the download.
                    assetDownloadProgressInfo.SetCancellationTokenSource(_cancelAssetPreviewProcess);
                    _progressOverlay.ShowProgress(assetDownloadProgressInfo);
                },
                () =>
                {
                    assetDownloadProgressInfo.Complete();
                },
                cts.Token);
        }
        catch (OperationCanceledException)
        {
            IsPreviewActive = false;
        }
        catch
        {
            IsPreviewActive = false;
            // Cancellations are intentional and do not fire notifications.
            OperationFailed?.Invoke(this, new MultiAssetErrorEventArgs(Eltador.Localization.Assets.Placement_MultiAssetPlacement_PreviewFailed_Title, Eltador.Localization.Assets.Placement_MultiAssetPlacement_PreviewFailed_Body));
        }
        finally
        {
            // Resets the field only if it still points to this run's source; a preview started
            // meanwhile keeps its own cancellation source.
            Interlocked.CompareExchange(ref _cancelAssetPreviewProcess, value: null, comparand: cts);
            cts.Dispose();
        }
    }

    /// <summary>
    /// Deactivates the asset distribution preview, clearing and disposing any temporary models that were previously generated.
    /// </summary>
    public async Task DeactivateAssetPreviewAsync()
    {
        if (IsPreviewActive)
        {
            ProgressInfo progressInfo = new();
            progressInfo.SetIndeterminate(Eltador.Localization.Assets.Placement_MultiAssetPlacementDeactivatePreviewProgress_Title);
            _progressOverlay.ShowProgress(progressInfo);

            await CancelAssetPreviewTaskAsync();

            // If the brush was just deactivated, the distribution process needs to remain active.
            if (!IsBrushActive)
            {
                Scene.Assets.DeactivateAssetPreview();
            }

            // We do not dispose the distribution session event args because we need them active for subsequent distribution updates.

            progressInfo.Complete();

            IsPreviewActive = false;
        }
    }

    private async Task CancelAssetPreviewTaskAsync()
    {
        _cancelAssetPreviewProcess?.Cancel();

        if (_assetPreviewTask is not null)
        {
            // Waits for the preview task to finish without rethrowing its exceptions;
            // the preview task reports its own failures.

            await Task.WhenAny(_assetPreviewTask);
        }
    }

    private async Task ClearPreviewedAssetsAsync()
    {
        await CancelAssetPreviewTaskAsync();
        // Called last to set the corresponding variable and behaviour when the process is actually cancelled.
        IsPreviewActive = false;
    }

    private void OnSelectedAssetsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems is not null)
        {
            foreach (MultiAssetPlacementItemViewModel removedItem in e.OldItems.OfType<MultiAssetPlacementItemViewModel>())
            {
                removedItem.VariantViewModel.IsSelected = false;
                _assetPlacementManager.RemoveVariant(removedItem.VariantId);
            }
        }

        if (e.NewItems is not null)
        {
            foreach (MultiAssetPlacementItemViewModel newItem in e.NewItems.OfType<MultiAssetPlacementItemViewModel>())
            {
                newItem.VariantViewModel.IsSelected = true;
                _assetPlacementManager.AddVariant(newItem.VariantViewModel.VariantId, newItem.VariantViewModel);
            }
        }

        RaisePropertyChanged(nameof(ShowRequirementsHint));
        RaisePropertyChanged(nameof(SelectedVariants));

        // Asset updates can come in bulk, so throttling may be needed.
        if (!_pendingRangeSelection)
        {
            RestartDistributionParametersChangedTimer();
        }
    }

    // If the timer needs to be restarted after completion, it should call OnTick directly
    // and handle parameter variables within.
    private void DistributionParametersChangedTimer_OnTick()
    {
        if (_disposed)
        {
            return;
        }

        OnDistributionUpdateRequested();
    }

    [MemberNotNull(nameof(_generateAssetDistributionTask))]
    private void OnDistributionUpdateRequested()
    {
        // Stops any queued debounce so a direct request does not trigger a second, redundant
        // generation when the timer would fire.
        _distributionParametersDebouncer.Stop();
        _generateAssetDistributionTask = UpdateAssetDistributionAsync();

        // The continuation runs whether the task succeeded, failed or was cancelled, and it may
        // run off the dispatcher thread.
        _generateAssetDistributionTask.ContinueWith(t => OnDistributionUpdateCompleted());
    }

    private void OnDistributionUpdateCompleted()
    {
        _pendingDistributionUpdate = false;
        RaisePropertyChanged(nameof(CanPreviewAssetDistribution));

        if (Scene.IsBrushActive)
        {
            // Refreshed after every generation so the brush pending state matches the placeholders
            // actually produced.
            _pendingBrushDistribution = Scene.ArePlaceholdersPresent();
            RaisePropertyChanged(nameof(HasPendingBrushDistributionData));
        }
    }

    private Dictionary<AssetModelKey, Func<AssetSceneItem>> GetSelectedAssets()
        => SelectedVariants
            .Select(assetViewModel => assetViewModel.VariantViewModel)
            .ToDictionary<VariantViewModel, AssetModelKey, Func<AssetSceneItem>>(
                variantViewModel => new AssetModelKey(variantViewModel.VariantId, variantViewModel.Source),
                variantViewModel => () => new AssetSceneItem(this.Scene.Assets, variantViewModel.Source, variantViewModel.VariantId, variantViewModel.Name)
                {
                    IsBeingPlaced = true,
                    DisplayMode = AssetDisplayMode.Placeholder,
                });

    private async Task UpdateAssetDistributionAsync()
    {
        _cancelOnRegenerate?.Cancel();
        var cts = _cancelOnRegenerate = new CancellationTokenSource();
        // The semaphore allows one generation at a time. A newer request cancels the older token
        // first, so a waiting caller whose token is cancelled returns here and never reaches the
        // finally, which leaves the semaphore count untouched.
        try
        {
            await _updateDistributionSemaphore.WaitAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        var assets = GetSelectedAssets();

        try
        {
            // The token may be cancelled while this request waited on the semaphore, so stale
            // requests stop here before touching previews or placeholders.
            cts.Token.ThrowIfCancellationRequested();
            await ClearPreviewedAssetsAsync();

            // The brush branch skips the asset and area checks, so with the brush active a
            // distribution is generated even with no variants selected; otherwise both variants
            // and a selected area are required, and anything less clears the pending placeholders
            // instead.
            if (assets.Count > 0 && (_assetDistributionEvent?.IsAreaSelected ?? false) || IsBrushActive)
            {
                await Scene.Assets.GenerateDistributionAsync(
                    assets,
                    DistributionType,
                    DistributionDensity,
                    UseRandomRotation,
                    RandomScaling.ActiveValue / 100 + 1,
                    RandomTiltAngle.ActiveValue,
                    AvoidOverlap ? 0 : 1f,
                    shouldRegenerate: _shouldRegenerateAssetDistribution,
                    cancellationToken: cts.Token);
                
                
            }
            else
            {
                await Task.Run(Scene.Assets.ClearPendingAssetDistributionPlaceholders, cts.Token);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // Cancellations are intentional and do not fire notifications.
            OperationFailed?.Invoke(this, new MultiAssetErrorEventArgs(Eltador.Localization.Assets.Placement_MultiAssetPlacement_GenerateDistributionFailed_Title, Eltador.Localization.Assets.Placement_MultiAssetPlacement_GenerateDistributionFailed_Body));
        }
        finally
        {
            if (IsBrushActive)
            {
                RestartBrushDistributionChanged();
            }

            // Only clears the field if it still holds this run's source, so a newer request that
            // already replaced it keeps its own token.
            Interlocked.CompareExchange(ref _cancelOnRegenerate, value: null, comparand: cts);
            cts.Dispose();
            _updateDistributionSemaphore.Release();
            // The regenerate flag is consumed by this run only, so later parameter-driven updates
            // reuse the existing layout instead of regenerating.
            _shouldRegenerateAssetDistribution = false;
        }
    }

    /// <summary>
    ///  Adds the specified <see cref="MultiAssetPlacementItemViewModel"/> to the list of selected items.
    /// </summary>
    /// <param name="placementVariant">The <see cref="MultiAssetPlacementItemViewModel"/> to add.</param>
    /// <exception cref="ArgumentException">Thrown when attempting to add <see cref="MultiAssetPlacementItemViewModel"/> with an <see cref="MultiAssetPlacementItemViewModel.VariantId"/> that already exists.</exception>
    public void AddVariant(MultiAssetPlacementItemViewModel placementVariant)
    {
        // Collection changes must happen on the dispatcher thread; calls from other threads are
        // re-invoked there and return.
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.Invoke(() => AddVariant(placementVariant));
            return;
        }

        // Duplicate variant IDs are rejected with ArgumentException, since the manager keys
        // variants by ID.
        if (_selectedVariants.SingleOrDefault(v => v.VariantId == placementVariant.VariantId) is not null)
        {
            throw new ArgumentException($"An asset variant with the same ID {placementVariant.VariantId} has already been added.");
        }

        // Variants of the same asset are kept adjacent: the new one goes after the last item with
        // the same AssetId, otherwise at the end.
        var lastItemWithMatchingAssetKey = _selectedVariants.LastOrDefault(v => v.AssetId == placementVariant.AssetId);

        int insertIndex = lastItemWithMatchingAssetKey is not null
            ? _selectedVariants.IndexOf(lastItemWithMatchingAssetKey) + 1
            : _selectedVariants.Count;

        _selectedVariants.Insert(insertIndex, placementVariant);
    }

    /// <summary>
    ///  Adds the specified <see cref="MultiAssetPlacementItemViewModel"/> collections to the list of selected items.
    /// </summary>
    /// <param name="placementVariants">The <see cref="MultiAssetPlacementItemViewModel"/> collection to add.</param>
    public void AddVariantRange(IEnumerable<MultiAssetPlacementItemViewModel> placementVariants)
    {
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.Invoke(() => AddVariantRange(placementVariants));
            return;
        }

        _pendingRangeSelection = true;
        try
        {
            placementVariants.ForEach(AddVariant);
        }
        finally
        {
            _pendingRangeSelection = false;
            RestartDistributionParametersChangedTimer();
        }
    }

    /// <summary>
    /// Removes the variant from the list of active multi asset selection.
    /// </summary>
    /// <param name="variantId"></param>
    public void RemoveVariant(Guid variantId)
    {
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.Invoke(() => RemoveVariant(variantId));
            return;
        }

        if (_selectedVariants.SingleOrDefault(v => v.VariantId == variantId) is MultiAssetPlacementItemViewModel variantToRemove)
        {
            _selectedVariants.Remove(variantToRemove);
        }

        // With the brush active the timer is restarted even when the ID was not found, so the
        // brush distribution is refreshed anyway.
        if (IsBrushActive)
        {
            RestartDistributionParametersChangedTimer();
        }
    }

    /// <summary>
    /// Removes the variants from the list of active multi asset selection.
    /// </summary>
    /// <param name="variantIds"></param>
    public void RemoveVariantRange(IEnumerable<Guid> variantIds)
    {
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.Invoke(() => RemoveVariantRange(variantIds));
            return;
        }

        _pendingRangeSelection = true;
        try
        {
            variantIds.ForEach(RemoveVariant);
        }
        finally
        {
            _pendingRangeSelection = false;
            RestartDistributionParametersChangedTimer();
        }
    }

    /// <summary>
    /// Clears the active multi asset selection.
    /// </summary>
    public void ClearAssetSelection()
    {
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.Invoke(ClearAssetSelection);
            return;
        }

        _pendingRangeSelection = true;
        // Deselection runs under the range flag; setting IsSelected on variant view models may
        // feed back into this collection, and the flag stops each change from restarting the
        // timer.
        _selectedVariants.ToArray().ForEach(v => v.VariantViewModel.IsSelected = false);
        _pendingRangeSelection = false;

        // Clear raises a collection reset whose OldItems is null, so the manager is cleared
        // explicitly. An empty selection produces no change event, so the timer is restarted
        // directly.
        if (_selectedVariants.Count > 0)
        {
            _selectedVariants.Clear();
            _assetPlacementManager.Clear();
        }
        else
        {
            RestartDistributionParametersChangedTimer();
        }
    }

    private void ClearSelectedArea()
    {
        _assetDistributionEvent?.Reset();
    }

    /// <summary>
    ///  Assigns the specified value to the specified property, and initiates a property changed notification if the value has changed.
    /// </summary>
    /// <typeparam name="T">The type of the value to be set.</typeparam>
    /// <param name="propertyVariable">The variable pertaining to the related to the property by which the value will be assigned.</param>
    /// <param name="value">The new value to be assigned to <paramref name="propertyVariable"/>.</param>
    /// <param name="propertyName">The property by which the value is being assigned..</param>
    private void SetDistributionProperty<T>(ref T propertyVariable, T value, [CallerMemberName] string propertyName = "")
    {
        if (SetProperty(ref propertyVariable, value, propertyName))
        {
            RestartDistributionParametersChangedTimer();
        }
    }

    /// <summary>
    ///   Signals that asset distribution needs to be recalculated.
    /// </summary>
    /// <remarks>
    ///   This operation is debounced, so only the last set of actions is processed.
    ///   This is only per timer cycle though. Once a new cycle is started, previously queued changes are processed.
    /// </remarks>
    private void RestartDistributionParametersChangedTimer()
    {
        // Parameter changes during confirmation are dropped, not queued; ConfirmPlacementAsync
        // requests a new distribution afterwards for the rectangle method.
        if (!_pendingConfirmation)
        {
            _distributionParametersDebouncer.Debounce();
            // Marks the distribution stale, so previewing stays disabled until the debounced
            // update finishes.
            _pendingDistributionUpdate = true;
            RaisePropertyChanged(nameof(CanPreviewAssetDistribution));
        }
    }
    private void AssetPlacementManager_VariantsReplaced(object? sender, MultiPlacementVariantReplacedEventArgs e)
    {
        if (SelectedVariants.FirstOrDefault(sv => sv.VariantId == e.VariantId) is MultiAssetPlacementItemViewModel item)
        {
            item.VariantViewModel = e.Variant;
        }
    }

    public void Dispose()
    {
        if (!_disposed)
        {
            _disposed = true;
            _assetPlacementManager.VariantsReplaced -= AssetPlacementManager_VariantsReplaced;

            // Completing the session before cancelling prevents further area notifications from
            // scheduling work on a disposed instance.
            CompletePlaceholderDistribution();

            // Ensure there are no leftover tasks
            _cancelOnRegenerate?.Cancel();
            _cancelAssetPreviewProcess?.Cancel();

            _distributionParametersDebouncer.Stop();
            _brushDistributionDebouncer.Stop();

            // Terminated is raised once, since the disposed flag blocks a second pass.
            Terminated?.Invoke(this, EventArgs.Empty);
        }
    }
}

public class MultiAssetErrorEventArgs
    : EventArgs
{
    public string Title { get; }
    public string Message { get; }

    public MultiAssetErrorEventArgs(string title, string message)
    {
        Title = title;
        Message = message;
    }
}
