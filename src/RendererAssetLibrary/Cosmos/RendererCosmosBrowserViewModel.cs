/*
 * Connects an external Cosmos client to the scene's asset tools. The constructor creates one
 * client context and three listeners. Package import requests start single-asset placement.
 * Selection requests are kept in step with the multi-asset placement list in both directions.
 * Guard flags and two semaphores stop echo loops: while this class writes to Cosmos, incoming
 * selection events are dropped, and while it edits SelectedVariants from Cosmos input,
 * collection-change events are dropped. Async failures are filtered and logged by HandleException,
 * and import failures are also raised as AssetPlacementError.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Chaos.Cosmos.Client;

using Content.V1Beta2;

using Eltador.Async;
using Eltador.Cad.Assets;
using Eltador.ViewModels.Assets;
using Eltador.ViewModels.Assets.Cosmos;
using Eltador.ViewModels.Assets.Placement;
using Eltador.ViewModels.Cosmos;
using Eltador.ViewModels.Renderer;

using Grpc.Core;

namespace Eltador.ViewModels.RendererAssetLibrary.Cosmos;

public class RendererCosmosBrowserViewModel : ObservableObject
{
    /// <summary>
    /// Initial count 1 makes this a mutex around every enable, disable and select call to Cosmos,
    /// so those requests never interleave.
    /// </summary>
    private readonly SemaphoreSlim _cosmosSelectionSemaphore = new(1);
    /// <summary>
    /// Serializes the diff-and-apply of incoming Cosmos selections, so two overlapping requests
    /// never diff against the same stale SelectedVariants.
    /// </summary>
    private readonly SemaphoreSlim _multiAssetSelectionSemaphore = new(1);

    private readonly EltadorScene _scene;
    private readonly ICosmosClient _cosmosClient;
    private readonly ICosmosAssetDataProvider _cosmosAssetDataProvider;
    private readonly IMultiAssetPlacementControls _multiAssetPlacementControls;
    private readonly ILogger _logger;

    private readonly CosmosClientContext _clientContext;
    private readonly ICosmosPackageImportListener _importListener;
    private readonly ICosmosSelectionListener _selectionListener;
    private readonly ICosmosApplicationStateListener _appStateListener;

    /// <summary>
    /// Cached copy of whether ActiveTool is MultiAssetPlacement; OnActiveToolChanged compares it
    /// with the new value to detect a real transition.
    /// </summary>
    private bool _isMultiAssetSelectionEnabled;
    /// <summary>
    /// Set while this class switches the tool itself, so OnActiveToolChanged updates the cache but
    /// does not start a sync back to Cosmos.
    /// </summary>
    private bool _isUpdatingActiveTool;
    /// <summary>
    /// Set while a Cosmos request is in flight; OnCosmosSelectionRequested drops any selection
    /// event that arrives in that window.
    /// </summary>
    private bool _isUpdatingCosmosSelection;
    /// <summary>
    /// Set while SelectedVariants is changed from Cosmos input, so OnMultiAssetSelectionChanged
    /// does not echo those changes back.
    /// </summary>
    private bool _isUpdatingMultiAssetSelection;

    /// <summary>
    /// Occurs when an asset placement error occurs.
    /// </summary>
    public event EventHandler<AssetPlacementErrorEventArgs> AssetPlacementError;

    /// <summary>
    /// Occurs when the client availability has changed.
    /// </summary>
    public event EventHandler<CosmosAvailabilityChangedEventArgs> ClientAvailabilityChanged;
    public CosmosClientContext ClientContext => _clientContext;

    public RendererCosmosBrowserViewModel(
        ICosmosClientContextFactory clientContextFactory,
        EltadorScene scene,
        ICosmosClient cosmosClient,
        ICosmosAssetDataProvider cosmosAssetDataProvider,
        IMultiAssetPlacementControls multiAssetPlacementControls,
        IApplicationState applicationState,
        ILogger logger)
    {
        _scene = scene;
        _cosmosClient = cosmosClient;
        _cosmosAssetDataProvider = cosmosAssetDataProvider;
        _multiAssetPlacementControls = multiAssetPlacementControls;
        _logger = logger;

        // This one context is shared by the import and selection listeners and by every enable,
        // disable and select call below.
        _clientContext = clientContextFactory.CreateContext(CosmosClientType.RendererAssetLibrary);
        _importListener = _cosmosClient.CreatePackageImportListener(_clientContext);
        _importListener.PackageImportRequested += OnPackageImportRequested;
        _selectionListener = _cosmosClient.CreateSelectionListener(_clientContext);
        _selectionListener.SelectionRequested += OnCosmosSelectionRequested;
        _appStateListener = _cosmosClient.CreateApplicationStateListener();
        _appStateListener.ClientAvailabilityChanged += OnClientAvailabilityChanged;

        // The handlers below are registered against the current mode's subscription lifetime
        // rather than held by strong references.
        var eventLifetime = applicationState.CurrentModeSubscriptionLifetime;

        applicationState.GuiModeChanging += WeakEventHandler.Build<GuiModeChangingEventArgs>(OnApplicationGuiModeChanging, eventLifetime, x => applicationState.GuiModeChanging -= x);
        // Only changes to the ActiveTool property are delivered to OnActiveToolChanged.
        PropertyChangedWeakEventManager.AddHandler(_scene.Assets, OnActiveToolChanged, eventLifetime, new[] { "ActiveTool" });
        CollectionChangedWeakEventManager.AddHandler(_multiAssetPlacementControls.SelectedVariants, OnMultiAssetSelectionChanged, eventLifetime);

        // Seeds the cache so the first tool change is compared against the real starting tool.
        _isMultiAssetSelectionEnabled = _scene.Assets.ActiveTool == AssetInteractionTool.MultiAssetPlacement;
    }

    private void OnClientAvailabilityChanged(object sender, CosmosAvailabilityChangedEventArgs e)
    {
        // Re-raised with the listener's sender, not this view model.
        ClientAvailabilityChanged?.Invoke(sender, e);
    }

    public void StartListening()
    {
        _importListener.StartListening();
        _selectionListener.StartListening();
        _appStateListener.StartListening();
    }

    public void StopListening()
    {
        _importListener.StopListening();
        _selectionListener.StopListening();
        _appStateListener.StopListening();
    }

    private void OnApplicationGuiModeChanging(object sender, GuiModeChangingEventArgs e)
    {
        // All three listeners are stopped before the GUI mode changes; StartListening has to be
        // called again to resume them.
        StopListening();
    }

    private void OnPackageImportRequested(object sender, CosmosPackageImportRequestEventArgs eventArgs)
    {
        // The id arrives as a string; a malformed one throws here, synchronously, before any
        // fire-and-forget handling applies.
        var packageId = new Guid(eventArgs.PackageId);
        var revisionNumber = eventArgs.RevisionNumber;

        BeginAssetPlacementAsync(packageId, revisionNumber)
            .FireAndForget(
                onFail: exception =>
                {
                    HandleException(exception);
                    RaiseAssetPlacementError(exception);
                });
    }

    private async Task BeginAssetPlacementAsync(Guid packageId, uint revisionNumber, CancellationToken cancellationToken = default)
    {
        // The cache download is not awaited. It runs alongside the metadata fetch, and its
        // failures are only logged, never raised as placement errors.
        _cosmosAssetDataProvider.DownloadAssetsToCacheAsync([packageId], cancellationToken)
            .FireAndForget(HandleException);

        var assetPackage = await _cosmosAssetDataProvider.GetAssetMetadataAsync(packageId, revisionNumber, cancellationToken);
        var assetModelKey = new AssetModelKey(packageId);

        // The tool is switched before placement begins. If it was MultiAssetPlacement,
        // OnActiveToolChanged sees a transition and disables Cosmos selection.
        _scene.Assets.ActiveTool = AssetInteractionTool.SingleAssetPlacement;

        await _scene.Assets.BeginSingleAssetPlacementAsync(
            assetModelKey,
            () => new AssetSceneItem(_scene.Assets, AssetSourceType.Cosmos, packageId, assetPackage.Details.Name),
            cancellationToken);
    }

    private void RaiseAssetPlacementError(Exception exception)
    {
        AssetPlacementError?.Invoke(this, new AssetPlacementErrorEventArgs(exception));
    }

    private void OnActiveToolChanged(object sender, PropertyChangedEventArgs eventArgs)
    {
        var oldIsMultiAssetSelectionEnabled = _isMultiAssetSelectionEnabled;
        _isMultiAssetSelectionEnabled = _scene.Assets.ActiveTool == AssetInteractionTool.MultiAssetPlacement;

        // The cache is updated before this check, so it stays correct even when the sync is
        // suppressed. Example: a change from false to true with _isUpdatingActiveTool set stores
        // true and returns.
        if (_isUpdatingActiveTool || oldIsMultiAssetSelectionEnabled == _isMultiAssetSelectionEnabled)
        {
            return;
        }

        HandleMultiAssetSelectionChangedAsync()
            .FireAndForget(onFail: HandleException);
    }

    private async Task HandleMultiAssetSelectionChangedAsync()
    {
        // Selection is enabled or disabled first. Items are pushed only on enabling, so Cosmos
        // then mirrors the current SelectedVariants.
        await UpdateCosmosSelectionStateAsync(_isMultiAssetSelectionEnabled);

        if (_isMultiAssetSelectionEnabled)
        {
            await UpdateCosmosSelectionItemsAsync();
        }
    }

    private void OnCosmosSelectionRequested(object sender, CosmosSelectionRequestEventArgs eventArgs)
    {
        // This drops events that arrive while this class is writing to Cosmos, which would
        // otherwise be its own selection reflected back.
        if (_isUpdatingCosmosSelection)
        {
            return;
        }

        HandleCosmosSelectionChangedAsync(eventArgs.IsActive, eventArgs.Packages)
            .FireAndForget(onFail: HandleException);
    }

    /// <summary>
    /// Four cases. Multi-placement on and Cosmos active: apply the packages. Multi-placement on and
    /// Cosmos inactive: re-enable Cosmos selection, then apply. Multi-placement off and Cosmos
    /// active: switch the tool and push local items. Multi-placement off and Cosmos inactive: do
    /// nothing.
    /// </summary>
    private async Task HandleCosmosSelectionChangedAsync(bool isActive, IEnumerable<PackageSelectionInfo> packageInfos)
    {
        if (_isMultiAssetSelectionEnabled)
        {
            if (!isActive)
            {
                // The flag is true in this branch, so this re-enables Cosmos selection while the
                // multi-placement tool is still active.
                await UpdateCosmosSelectionStateAsync(_isMultiAssetSelectionEnabled);
            }

            await UpdateMultiAssetPlacementItemsAsync(packageInfos);
        }
        else if (isActive)
        {
            // Guarded by _isUpdatingActiveTool, so the tool change does not start a second sync;
            // the push below then replaces the Cosmos selection with SelectedVariants.
            UpdateMultiAssetPlacementState();
            await UpdateCosmosSelectionItemsAsync();
        }
    }

    private void OnMultiAssetSelectionChanged(object sender, NotifyCollectionChangedEventArgs eventArgs)
    {
        if (_isUpdatingMultiAssetSelection)
        {
            return;
        }

        // Local edits to SelectedVariants are mirrored to Cosmos as a full replacement of its
        // selection.
        UpdateCosmosSelectionItemsAsync()
            .FireAndForget(onFail: HandleException);
    }

    private async Task UpdateCosmosSelectionStateAsync(bool isActive, CancellationToken cancellationToken = default)
    {
        await _cosmosSelectionSemaphore.WaitAsync(cancellationToken);
        // The flag is set only after the semaphore is acquired and cleared before it is released,
        // so it covers exactly one request.
        _isUpdatingCosmosSelection = true;

        try
        {
            if (isActive)
            {
                await _cosmosClient.EnableSelectionAsync(_clientContext, cancellationToken);
            }
            else
            {
                await _cosmosClient.DisableSelectionAsync(_clientContext, cancellationToken);
            }
        }
        finally
        {
            _isUpdatingCosmosSelection = false;
            _cosmosSelectionSemaphore.Release();
        }
    }

    private async Task UpdateCosmosSelectionItemsAsync(CancellationToken cancellationToken = default)
    {
        await _cosmosSelectionSemaphore.WaitAsync(cancellationToken);
        _isUpdatingCosmosSelection = true;

        try
        {
            // Only Cosmos-sourced variants are sent. If there are none, SelectAsync still runs
            // with an empty set.
            var packages = CreatePackageIdentifiers(_multiAssetPlacementControls.SelectedVariants);
            await _cosmosClient.SelectAsync(_clientContext, packages, cancellationToken);
        }
        finally
        {
            _isUpdatingCosmosSelection = false;
            _cosmosSelectionSemaphore.Release();
        }
    }

    private static IEnumerable<PackageIdentifier> CreatePackageIdentifiers(IEnumerable<MultiAssetPlacementItemViewModel> placementViewModels)
    {
        // ToArray takes the snapshot while the caller holds the semaphore, not later when the
        // client enumerates it.
        return placementViewModels
            .Where(vm => vm.VariantViewModel.Source == AssetSourceType.Cosmos)
            .Select(CreatePackageIdentifier)
            .ToArray();
    }

    private static PackageIdentifier CreatePackageIdentifier(MultiAssetPlacementItemViewModel placementViewModel)
    {
        // Only the package id is set; no revision number is sent, unlike the identifiers built
        // from incoming selections.
        return new PackageIdentifier
        {
            PackageId = placementViewModel.VariantId.ToString(),
        };
    }

    private void UpdateMultiAssetPlacementState()
    {
        _isUpdatingActiveTool = true;

        try
        {
            _scene.Assets.ActiveTool = AssetInteractionTool.MultiAssetPlacement;
        }
        finally
        {
            _isUpdatingActiveTool = false;
        }
    }

    private async Task UpdateMultiAssetPlacementItemsAsync(IEnumerable<PackageSelectionInfo> packageInfos, CancellationToken cancellationToken = default)
    {
        await _multiAssetSelectionSemaphore.WaitAsync(cancellationToken);
        _isUpdatingMultiAssetSelection = true;

        try
        {
            // These are the Cosmos-sourced variant ids currently in the list; variants from other
            // sources are never removed by this diff.
            var existingVariantIds = _multiAssetPlacementControls.SelectedVariants
                .Select(placementViewModel => placementViewModel.VariantViewModel)
                .Where(variantViewModel => variantViewModel.Source == AssetSourceType.Cosmos)
                .Select(variantViewModel => variantViewModel.VariantId)
                .ToHashSet();
            // Keyed by parsed Guid. Duplicate package ids or malformed ids throw inside the try,
            // so the flag and semaphore are still reset.
            var packageIdentifierMap = packageInfos.ToDictionary(
                packageInfo => new Guid(packageInfo.PackageId),
                packageInfo => new PackageIdentifier
                {
                    PackageId = packageInfo.PackageId,
                    RevisionNumber = packageInfo.RevisionNumber
                });
            var newVariantIds = packageIdentifierMap.Keys.ToHashSet();
            // Example: existing {A, B} and incoming {B, C} give added {C} and removed {A}; B is
            // left in place.
            var addedVariantIds = newVariantIds.Except(existingVariantIds).ToArray();
            var removedVariantIds = existingVariantIds.Except(newVariantIds).ToArray();

            if (removedVariantIds.Length > 0)
            {
                // Removals are applied before the await below, so the list shrinks before any
                // fetch of new data.
                _multiAssetPlacementControls.RemoveVariantRange(removedVariantIds);
            }

            if (addedVariantIds.Length > 0)
            {
                var addedPackageIdentifiers = addedVariantIds.Select(variantId => packageIdentifierMap[variantId]).ToArray();
                // Static data for all added packages is fetched in one call using their revision
                // numbers.
                var assetStaticData = await _cosmosAssetDataProvider
                    .GetAssetStaticDataAsync(addedPackageIdentifiers, cancellationToken);
                var placementItems = CreatePlacementItems(addedVariantIds, assetStaticData);

                _multiAssetPlacementControls.AddVariantRange(placementItems);
            }
        }
        finally
        {
            _isUpdatingMultiAssetSelection = false;
            _multiAssetSelectionSemaphore.Release();
        }
    }

    private IEnumerable<MultiAssetPlacementItemViewModel> CreatePlacementItems(
        IEnumerable<Guid> variantIds,
        IAssetStaticData assetStaticData)
    {
        return variantIds.Select(variantId => CreatePlacementItem(variantId, assetStaticData)).ToArray();
    }

    private MultiAssetPlacementItemViewModel CreatePlacementItem(Guid variantId, IAssetStaticData assetStaticData)
    {
        // Both AssetId and VariantId are set to the package Guid, matching how existing ids are
        // compared in the diff above.
        var variantViewModel = new VariantViewModel(assetStaticData)
        {
            AssetId = variantId,
            VariantId = variantId,
            Name = assetStaticData.GetName(variantId),
            Source = AssetSourceType.Cosmos,
        };

        return new MultiAssetPlacementItemViewModel(variantViewModel);
    }

    private void HandleException(Exception exception)
    {
        // Cancellation and RPC status Unknown are dropped without logging. On the import path,
        // RaiseAssetPlacementError still runs for them.
        if (exception is OperationCanceledException or RpcException { StatusCode: StatusCode.Unknown })
        {
            return;
        }

        _logger.LogException(exception);
    }
}
