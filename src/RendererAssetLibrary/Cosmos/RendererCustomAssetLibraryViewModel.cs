/*
 * Keeps two selections in step in both directions: this library's own list of selected custom
 * assets, and the selected variants of the multi-asset placement controls. Local adds and removes
 * become placement items keyed by each asset's default variant id. Placement changes are filtered
 * to custom-source variants and mapped back to asset view models found in the current Snapshot.
 * Both sides share one flag, so the change one side pushes is not echoed back by the other side's
 * handler. Add and Remove are mirrored item by item, and every other action triggers a full
 * rebuild or diff.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using Eltador.Cad.Assets;
using Eltador.EltadorSettings;
using Eltador.ViewModels.Assets;
using Eltador.ViewModels.Assets.Cosmos;
using Eltador.ViewModels.Assets.Local;
using Eltador.Content;

namespace Eltador.ViewModels.RendererAssetLibrary.Cosmos;

public class RendererCustomAssetLibraryViewModel : CustomAssetLibraryViewModel
{
    private readonly IMultiAssetPlacementControls _multiAssetPlacementControls;
    /// <summary>
    /// Each entry stands for its DefaultVariant in the placement controls.
    /// </summary>
    private readonly ObservableCollection<AssetViewModel> _selectedAssets = [];
    public IList<AssetViewModel> SelectedAssets => _selectedAssets;
    /// <summary>
    /// Set while either handler is pushing changes across. The collection events this causes on the
    /// other side then return immediately instead of applying the change a second time.
    /// </summary>
    private bool isUpdatingSelection = false;

    public RendererCustomAssetLibraryViewModel(ISettingsDataProvider settingsDataProvider,
                                               IAssetComponentResolver assetComponentResolver, IAssetIndex assetIndex,
                                               AssetViewModelFactory assetViewModelFactory,
                                               AssetLibrarySnapshotFactory assetLibrarySnapshotFactory,
                                               AssetLoadingOperationManager assetLoadingOperationManager, IAssetPlacementModeViewModelProvider placementModeProvider,
                                               INewContentItemManager newContentManager, CategoryIconProvider categoryIconProvider, IApplicationState applicationState,
                                               IMultiAssetPlacementControls multiAssetPlacementControls, ILogger logger)
        : base(settingsDataProvider, assetComponentResolver, assetIndex, assetViewModelFactory,
               assetLibrarySnapshotFactory, assetLoadingOperationManager, placementModeProvider, newContentManager, 
               categoryIconProvider, logger)
    {
        _multiAssetPlacementControls = multiAssetPlacementControls;
        _selectedAssets.CollectionChanged += OnCustomAssetSelectionChanged;

        IWeakSubscriptionLifetime subscriptionLifetime = applicationState.CurrentModeSubscriptionLifetime;
        // Subscribed through the weak event manager with the current mode's subscription lifetime,
        // not with a plain += as used for the local list.
        CollectionChangedWeakEventManager.AddHandler(_multiAssetPlacementControls.SelectedVariants, OnMultiAssetSelectionChanged, subscriptionLifetime);
    }

    #region Outgoing Selection

    private void OnCustomAssetSelectionChanged(object sender, NotifyCollectionChangedEventArgs eventArgs)
    {
        if (isUpdatingSelection)
        {
            return;
        }

        isUpdatingSelection = true;
        // Replace, Move and Reset carry no simple added or removed list, so they fall through to a
        // full diff.
        switch (eventArgs.Action)
        {
            case NotifyCollectionChangedAction.Add:
                IEnumerable<AssetViewModel> addedItems = eventArgs.NewItems!.OfType<AssetViewModel>();
                OnCustomAssetSelectionAdded(addedItems);
                break;

            case NotifyCollectionChangedAction.Remove:
                IEnumerable<AssetViewModel> removedItems = eventArgs.OldItems!.OfType<AssetViewModel>();
                OnCustomAssetSelectionRemoved(removedItems);
                break;

            default:
                OnCustomAssetSelectionChanged();
                break;
        }
        isUpdatingSelection = false;
    }

    private void OnCustomAssetSelectionAdded(IEnumerable<Guid> variantIds)
    {
        // Ids are resolved through the current snapshot, and any id with no loaded asset is
        // dropped without notice.
        IEnumerable<AssetViewModel> assetViewModels = GetCustomAssets(variantIds);
        OnCustomAssetSelectionAdded(assetViewModels);
    }

    private void OnCustomAssetSelectionAdded(IEnumerable<AssetViewModel> assetViewModels)
    {
        IEnumerable<MultiAssetPlacementItemViewModel> placementItems = CreatePlacementItems(assetViewModels);
        _multiAssetPlacementControls.AddVariantRange(placementItems);
    }

    private void OnCustomAssetSelectionRemoved(IEnumerable<Guid> variantIds)
    {
        _multiAssetPlacementControls.RemoveVariantRange(variantIds);
    }

    private void OnCustomAssetSelectionRemoved(IEnumerable<AssetViewModel> assetViewModels)
    {
        // Removal is keyed only on DefaultVariant.VariantId, which is the same variant that
        // CreatePlacementItem wraps.
        Guid[] variantIds = assetViewModels.Select(assetViewModel => assetViewModel.DefaultVariant.VariantId).ToArray();
        OnCustomAssetSelectionRemoved(variantIds);
    }

    /// <summary>
    /// Example: the placement holds custom variants {A, B} and the local selection is {B, C}. A is
    /// removed and C is added, while B is untouched. Variants from other sources are left out of
    /// the set, so they are never removed here.
    /// </summary>
    private void OnCustomAssetSelectionChanged()
    {
        // Extract the currently selected variants
        var selectedVariants = _multiAssetPlacementControls.SelectedVariants
                                                           .Select(placementViewModel => placementViewModel.VariantViewModel)
                                                           .Where(variantViewModel => variantViewModel.Source == AssetSourceType.Custom)
                                                           .Select(variantViewModel => variantViewModel.VariantId)
                                                           .ToHashSet();

        var selectedAssetIds = _selectedAssets.Select(assetViewModel => assetViewModel.DefaultVariant.VariantId).ToHashSet();

        // Determine the variants to remove and add
        var toRemove = selectedVariants.Except(selectedAssetIds).ToArray();
        var toAdd = selectedAssetIds.Except(selectedVariants).ToArray();

        // Apply changes
        if (toRemove.Length > 0)
        {
            OnCustomAssetSelectionRemoved(toRemove);
        }

        if (toAdd.Length > 0)
        {
            // The ids go back through the snapshot lookup, so a selected id whose asset is not
            // loaded adds nothing.
            OnCustomAssetSelectionAdded(toAdd);
        }
    }

    #endregion Outgoing Selection

    #region Ingoing Selection

    private static IEnumerable<MultiAssetPlacementItemViewModel> CreatePlacementItems(IEnumerable<AssetViewModel> assetViewModels)
    {
        // Materialized so each placement item is created once, not again each time the result is
        // enumerated.
        return assetViewModels.Select(CreatePlacementItem).ToArray();
    }

    private static MultiAssetPlacementItemViewModel CreatePlacementItem(AssetViewModel assetViewModel)
    {
        return new(assetViewModel.DefaultVariant);
    }

    private void OnMultiAssetSelectionChanged(object sender, NotifyCollectionChangedEventArgs eventArgs)
    {
        if (isUpdatingSelection)
        {
            return;
        }

        isUpdatingSelection = true;
        switch (eventArgs.Action)
        {
            case NotifyCollectionChangedAction.Add:
                IEnumerable<MultiAssetPlacementItemViewModel> addedItems = eventArgs.NewItems!.OfType<MultiAssetPlacementItemViewModel>();
                OnMultiAssetSelectionAdded(addedItems);
                break;

            case NotifyCollectionChangedAction.Remove:
                IEnumerable<MultiAssetPlacementItemViewModel> removedItems = eventArgs.OldItems!.OfType<MultiAssetPlacementItemViewModel>();
                OnMultiAssetSelectionRemoved(removedItems);
                break;

            default:
                OnMultiAssetSelectionChanged();
                break;
        }
        isUpdatingSelection = false;
    }

    private void OnMultiAssetSelectionAdded(IEnumerable<MultiAssetPlacementItemViewModel> placementViewModels)
    {
        // Placement items from other sources map to no asset and leave the local selection
        // unchanged.
        foreach (AssetViewModel assetViewModel in GetCustomAssets(placementViewModels))
        {
            // This raises CollectionChanged on the local list, but the flag is set, so
            // OnCustomAssetSelectionChanged returns without pushing the item back.
            _selectedAssets.Add(assetViewModel);
        }
    }

    private void OnMultiAssetSelectionRemoved(IEnumerable<MultiAssetPlacementItemViewModel> placementViewModels)
    {
        foreach (AssetViewModel assetViewModel in GetCustomAssets(placementViewModels))
        {
            // Removing an asset that is not in the list does nothing.
            _selectedAssets.Remove(assetViewModel);
        }
    }

    private IEnumerable<AssetViewModel> GetCustomAssets(IEnumerable<Guid> variantIds)
    {
        // Without a snapshot nothing is found. Otherwise entries whose Value is null are skipped,
        // and the rest are kept when their default variant id is among the given ids. The result
        // is materialized once.
        return Snapshot is not { } snapshot
            ? Enumerable.Empty<AssetViewModel>()
            : snapshot.Assets.Select(assetLoader => assetLoader.Value)
                      .Where(assetViewModel => assetViewModel is not null && variantIds.Contains(assetViewModel.DefaultVariant.VariantId))
                      .ToArray();
    }

    private IEnumerable<AssetViewModel> GetCustomAssets(IEnumerable<MultiAssetPlacementItemViewModel> placementViewModels)
    {
        // Extract the variant ids of the custom variants
        var variantIds = placementViewModels.Select(placementViewModel => placementViewModel.VariantViewModel)
                                            .Where(variantViewModel => variantViewModel.Source == AssetSourceType.Custom)
                                            .Select(variantViewModel => variantViewModel.VariantId)
                                            .ToHashSet();
        return GetCustomAssets(variantIds);
    }

    private void OnMultiAssetSelectionChanged()
    {
        // Rebuilds from scratch. Clearing raises a Reset on the local list, which the flag keeps
        // from triggering a diff back into the placement controls.
        _selectedAssets.Clear();
        var selectedVariantsReadonlyCollection = _multiAssetPlacementControls.SelectedVariants;

        if (selectedVariantsReadonlyCollection.Count > 0)
        {
            OnMultiAssetSelectionAdded(selectedVariantsReadonlyCollection);
        }
    }

    #endregion Ingoing Selection
}
