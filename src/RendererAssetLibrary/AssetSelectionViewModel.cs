/*
 * Keeps one group view model per variant id for the assets selected in the scene, rebuilt
 * incrementally from the scene's selection-changed events, which are received through a weak
 * subscription. Each group gets a loader delegate that fetches its asset view model through a
 * cache of tasks keyed by variant id and source. Cosmos sources are built directly by the factory;
 * other sources first load a definition through the legacy loader. Commands deselect, delete or
 * reset instances through the scene, and resets run inside one batch update. Dispose cancels
 * outstanding queries and clears the editing group and the cache.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Eltador.ViewModels.Assets;
using Eltador.ViewModels.Assets.Cosmos;
using System.Linq;

namespace Eltador.ViewModels.RendererAssetLibrary
{
    public sealed class AssetSelectionViewModel : ObservableObject, IDisposable
    {
        private readonly AssetCustomizationsViewModelFactory _assetCustomizationsViewModelFactory;
        /// <summary>
        /// Backing list behind SelectedAssetGroups; every path that adds to or removes from
        /// _assetGroups does the same here, so the two stay in step.
        /// </summary>
        private readonly ObservableCollection<AssetInstanceGroupViewModel> _selectedAssetGroups = new ObservableCollection<AssetInstanceGroupViewModel>();
        /// <summary>
        /// Stores tasks rather than results, so later lookups for the same variant and source reuse
        /// the stored task; a faulted or cancelled task stays cached until Dispose clears the
        /// cache.
        /// </summary>
        private readonly ConcurrentDictionary<(Guid variantId, Cad.Assets.AssetSourceType source), Task<AssetViewModel>> _assetQueryCache = new ConcurrentDictionary<(Guid variantId, Cad.Assets.AssetSourceType source), Task<AssetViewModel>>();
        private readonly Dictionary<Guid, AssetInstanceGroupViewModel> _assetGroups = new Dictionary<Guid, AssetInstanceGroupViewModel>();
        private readonly WeakSubscriptionLifetime _weakSubscriptionLifetime = new WeakSubscriptionLifetime();
        private readonly CancellationTokenSource _queryCancel = new CancellationTokenSource();
        private readonly EltadorScene _scene;
        private readonly IAssetDefinitionLoader _legacyAssetLoader;
        private readonly AssetViewModelFactory _assetViewModelFactory;
        /// <summary>
        /// Number of queries currently running, changed only through Interlocked, so that Dispose
        /// or the last finishing query can decide which of them disposes _queryCancel.
        /// </summary>
        private int _queries;
        private bool _disposed;
        private AssetInstanceGroupEditingViewModel _activeGroup;

        public AssetSelectionViewModel(
#pragma warning disable IDE0060
            ICosmosAssetDataProvider cosmosAssetDataProvider,
#pragma warning restore IDE0060
            AssetViewModelFactory assetViewModelFactory,
            IAssetComponentResolver assetComponentResolver,
            AssetCustomizationsViewModelFactory assetCustomizationsViewModelFactory,
            EltadorScene scene)
        {
            _assetViewModelFactory = assetViewModelFactory;
            _assetCustomizationsViewModelFactory = assetCustomizationsViewModelFactory;
            _scene = scene;
            // Resolved once for the Raas source type and then used for every non-Cosmos source in
            // QueryAssetViewModelAsync.
            _legacyAssetLoader = assetComponentResolver.ResolveAssetDefinitionLoader(Cad.Assets.AssetSourceType.Raas);
            // The handler is tied to _weakSubscriptionLifetime, which Dispose disposes; the lambda
            // is the way to detach it from the scene's event.
            scene.Assets.SelectedAssetsChanged += WeakEventHandler.Build<NotifyCollectionChangedEventArgs>(
                SelectedAssets_CollectionChanged,
                _weakSubscriptionLifetime,
                h => scene.Assets.SelectedAssetsChanged -= h);
            SelectedAssetGroups = new ReadOnlyObservableCollection<AssetInstanceGroupViewModel>(_selectedAssetGroups);
        }

        public ReadOnlyObservableCollection<AssetInstanceGroupViewModel> SelectedAssetGroups { get; }

        /// <summary>
        /// Reads 0 when the scene has no selection collection.
        /// </summary>
        public int SelectedAssetsCount => _scene.Assets.SelectedAssets?.Count ?? 0;

        public bool CanModifySelection => SelectedAssetsCount > 0 && _scene.Assets.ActiveTool == AssetInteractionTool.Selection;

        public void EditGroup(AssetInstanceGroupViewModel group)
        {
            // A null group, a group without a variant, or a non-editable group clears the editing
            // state instead of opening it.
            if (group?.Variant == null || !group.IsEditable)
            {
                ActiveGroup = null;
                return;
            }
            // A fresh editing view model is built on every call, even for the same group, and the
            // setter disposes the previous one.
            ActiveGroup = new AssetInstanceGroupEditingViewModel(group, _assetCustomizationsViewModelFactory, _scene);
        }

        public AssetInstanceGroupEditingViewModel ActiveGroup
        {
            get => _activeGroup;
            private set
            {
                // Disposing only on a real change keeps a reassignment of the current instance
                // from disposing a model that is still in use.
                if (!ReferenceEquals(_activeGroup, value))
                {
                    _activeGroup?.Dispose();
                }
                SetProperty(ref _activeGroup, value);
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _weakSubscriptionLifetime.Dispose();
            // Cancels first so running queries observe the token; when none is running the source
            // is disposed here, otherwise the last query to finish disposes it in its finally
            // block.
            _queryCancel.Cancel();
            if (_queries == 0)
            {
                _queryCancel.Dispose();
            }

            // Going through the setter disposes the current editing view model.
            ActiveGroup = null;
            _assetQueryCache.Clear();
        }

        public void Deselect(AssetInstanceGroupViewModel group)
        {
            _scene.Assets.SelectedAssets?.RemoveRange(group.ToArray());
        }

        public void DeselectAll()
        {
            _scene.Assets.SelectedAssets?.Clear();
        }

        public void Delete(AssetInstanceGroupViewModel group)
        {
            _scene.Assets.InteractiveAssetDelete(group);
        }

        public void DeleteAll()
        {
            // An empty collection is passed when the scene has no selection collection.
            _scene.Assets.InteractiveAssetDelete(_scene.Assets.SelectedAssets ?? new());
        }

        public void ResetToDefault(AssetInstanceGroupViewModel group)
        {
            using (_scene.BeginBatchUpdate())
            {
                foreach (var instance in group)
                {
                    // Passing default resets the instance's customization; the enclosing batch
                    // update ends when the using block disposes it.
                    _scene.Assets.InteractiveAssetCustomize(instance, default);
                }
            }
        }

        public void ResetAllToDefault()
        {
            using (_scene.BeginBatchUpdate())
            {
                // Only editable groups are reset, which is the same test that EditGroup applies.
                foreach (var instance in SelectedAssetGroups.Where(g => g.IsEditable).SelectMany(g => g))
                {
                    _scene.Assets.InteractiveAssetCustomize(instance, default);
                }
            }
        }

        [SuppressMessage("Major Bug", "S4462:Calls to \"async\" methods should not be blocking", Justification = "The method is called on a background thread via the query cache.")]
        private Task<AssetViewModel> InitializeAssetViewModelAsync(AssetSceneItem asset)
        {
            return _assetQueryCache.GetOrAdd((asset.VariantId, asset.Source), QueryAssetViewModelAsync);
        }

        /// <summary>
        /// The cancellation check comes before the increment, so a call rejected after Dispose
        /// never touches the counter; the increment sits outside the try so that the finally block
        /// always balances it.
        /// </summary>
        private async Task<AssetViewModel> QueryAssetViewModelAsync((Guid variantId, Cad.Assets.AssetSourceType source) key)
        {
            _queryCancel.Token.ThrowIfCancellationRequested();
            Interlocked.Increment(ref _queries);
            try
            {
                if (key.source == Cad.Assets.AssetSourceType.Cosmos)
                {
                    return await _assetViewModelFactory.GenerateFromCosmosAsync(key.variantId, _queryCancel.Token);
                }

                var definition = await _legacyAssetLoader.GetDefinitionAsync(key.variantId, -1, _queryCancel.Token);
                return _assetViewModelFactory.Generate(key.source, definition);
            }
            finally
            {
                // Disposal happens only when this is the last running query and cancellation has
                // already been requested, which means Dispose ran while queries were still in
                // flight.
                if (Interlocked.Decrement(ref _queries) == 0 && _queryCancel.IsCancellationRequested)
                {
                    _queryCancel.Dispose();
                }
            }
        }

        /// <summary>
        /// Moves the instances of the group tracked for variantID into the group for the active
        /// editing group's current variant. It does nothing if variantID is not tracked, and it
        /// needs ActiveGroup to be set.
        /// </summary>
        public void UpdateSelectionAssetGroup(Guid variantID)
        {
            if (!_assetGroups.TryGetValue(variantID, out var oldGroupViewModel))
            {
                return;
            }
            // The old group is dropped before the lookup, so if the active variant equals
            // variantID a new empty group is created and then filled.
            _assetGroups.Remove(variantID);
            _selectedAssetGroups.Remove(oldGroupViewModel);
            var newGroupViewModel = GetOrCreateGroupViewModel(ActiveGroup.ActiveVariant.VariantId);
            newGroupViewModel.AssetInstances.BatchAddRange(oldGroupViewModel.AssetInstances);
        }

        private void SelectedAssets_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            var activeGroup = ActiveGroup;
            // An editing group left with no items is closed, unless it is in the middle of
            // switching variants.
            if (activeGroup != null && !activeGroup.IsSwitchingVariants && activeGroup.ItemCount == 0)
            {
                ActiveGroup = null;
            }
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // New items are batched per variant; for example, three added assets with
                    // variants A, A and B give two calls, adding two instances to A's group and
                    // one to B's.
                    foreach (var group in e.NewItems.Cast<AssetSceneItem>().GroupBy(a => a.VariantId))
                    {
                        var groupViewModel = GetOrCreateGroupViewModel(group.Key);
                        groupViewModel.AssetInstances.BatchAddRange(group);
                    }
                    // Each handled action falls through to Move so the count and the
                    // CanModifySelection flag are re-announced.
                    goto case NotifyCollectionChangedAction.Move;

                case NotifyCollectionChangedAction.Remove:
                    foreach (var group in e.OldItems.Cast<AssetSceneItem>().GroupBy(a => a.VariantId))
                    {
                        // If a variant was not tracked, this creates its group, which is empty
                        // after the removal and is removed again just below.
                        var groupViewModel = GetOrCreateGroupViewModel(group.Key);
                        groupViewModel.AssetInstances.BatchRemoveRange(group);
                        if (groupViewModel.AssetInstances.Count == 0)
                        {
                            _assetGroups.Remove(group.Key);
                            _selectedAssetGroups.Remove(groupViewModel);
                        }
                    }
                    goto case NotifyCollectionChangedAction.Move;

                case NotifyCollectionChangedAction.Reset:
                    // A reset rebuilds every group from the scene's current selection.
                    _assetGroups.Clear();
                    _selectedAssetGroups.Clear();
                    foreach (var group in (_scene.Assets.SelectedAssets ?? new()).GroupBy(a => a.VariantId))
                    {
                        var groupViewModel = GetOrCreateGroupViewModel(group.Key);
                        groupViewModel.AssetInstances.BatchAddRange(group);
                    }
                    goto case NotifyCollectionChangedAction.Move;

                case NotifyCollectionChangedAction.Move:
                    RaisePropertyChanged(nameof(SelectedAssetsCount));
                    RaisePropertyChanged(nameof(CanModifySelection));
                    break;

                // Replace and any other action throws.
                default:
                    throw new NotImplementedException();
            }
        }

        private AssetInstanceGroupViewModel GetOrCreateGroupViewModel(Guid variantId)
        {
            if (!_assetGroups.TryGetValue(variantId, out var groupViewModel))
            {
                // The group receives InitializeAssetViewModelAsync as its loader, so every group
                // resolves its asset through the shared cache.
                groupViewModel = _assetGroups[variantId] = new AssetInstanceGroupViewModel(InitializeAssetViewModelAsync);
                _selectedAssetGroups.Add(groupViewModel);
            }
            return groupViewModel;
        }
    }
}
