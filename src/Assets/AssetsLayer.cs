/*
 * Builds and manages the asset and RPC children of an EltadorScene, creating AssetSceneItem and
 * RPCSceneItem items from CAD flat-world snapshots and incremental updates, and keeps the
 * selection, hover and mouse-over effects of those items current. Static caches shared by every
 * instance hold static data, tag IDs, asset package load tasks and material load tasks, keyed by
 * variant and source; one-slot semaphores guard them, and ClearAssetModelData or
 * RefreshFailedAssets evict entries. The interaction tools record create, transform and delete
 * operations, each with a checkpoint, in a pending-changes dictionary. ApplyChangesAsync sends
 * these operations to the asset modificator, and DiscardChanges restores the checkpoints.
 * Multi-asset placement runs BeginMultiAssetPlacement, then GenerateDistributionAsync, then
 * preview, confirm or clear, while single placement gives a generator of items to an observer of
 * placement transforms.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Chaos.Cosmos.Client;
using Chaos.WebServices.Endpoints;
using DynamicData;
using Eltador.Cad.Assets;
using Eltador.Cad.ExportedWorld;
using Eltador.Cad.FlatWorld;
using Eltador.ExtensionMethods;
using Eltador.FileFormats;
using Eltador.FileFormats.AssetFormat.Serialization;
using Eltador.Materials;
using Eltador.RendererApi;
using Eltador.RendererApi.DataModel;
using Eltador.SceneModel;
using Eltador.ViewModels.Assets.Cosmos;
using Eltador.ViewModels.Assets.Customization;
using Eltador.ViewModels.Assets.Local;
using Eltador.ViewModels.AssetsModernApi;
using Eltador.ViewModels.ClickTracking;
using Eltador.ViewModels.PaperModel;
using Eltador.ViewModels.Renderer;
using Eltador.ViewModels.RendererAssetLibrary;
using GlmSharp;
using Material = Eltador.SceneModel.Material;

namespace Eltador.ViewModels.Assets;

public class AssetsLayer : SceneItem
{
    /// <summary>
    /// Environment-specific tag IDs read through ChaosEnvironmentDependant with the current
    /// environment. NeedsAggressiveLod compares a variant's cached tags against this one.
    /// </summary>
    public static readonly ChaosEnvironmentDependant<uint> HighComplexityVegitationTagId = new()
    {
        Production = 1365,
        Staging = 1364
    };
    /// <summary>
    /// Production and Staging hold the same value for this tag and for the next one.
    /// </summary>
    public static readonly ChaosEnvironmentDependant<uint> AdjustableTagId = new()
    {
        Production = 1332,
        Staging = 1332
    };
    public static readonly ChaosEnvironmentDependant<uint> EltadorAssetTagId = new()
    {
        Production = 1280,
        Staging = 1280
    };

    /// <summary>
    /// Each static semaphore allows one holder at a time and is shared by all layers, so waits in
    /// one layer also block loads in another. Callers await WaitAsync and release in finally, so a
    /// cancelled wait never takes the slot.
    /// </summary>
    private static readonly SemaphoreSlim _assetMetadataSemaphore = new SemaphoreSlim(1, 1);
    private static readonly SemaphoreSlim _assetRendererDataSemaphore = new SemaphoreSlim(1, 1);
    private static readonly SemaphoreSlim _assetMaterialSemaphore = new SemaphoreSlim(1, 1);
    private static readonly SemaphoreSlim _rpcReplacementsSemaphore = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Static data per variant and source. For remote variants CacheRemoteDataAsync stores one
    /// batched result object under every variant it fetched, so several entries can share the same
    /// instance.
    /// </summary>
    private static readonly Dictionary<(Guid VariantId, AssetSourceType Source), IAssetStaticData> VariantIdAssetMetadata = new();
    /// <summary>
    /// Caches the load tasks rather than the packages, so concurrent callers for one variant await
    /// a single load. A faulted task stays here and rethrows to later callers until
    /// RefreshFailedAssets or ClearAssetModelData removes it.
    /// </summary>
    private static readonly Dictionary<(Guid VariantId, AssetSourceType Source), Task<AssetPackage>> VariantIdAssetDataLoadTasks = new();
    /// <summary>
    /// Material load tasks. The key includes the customization data, so each distinct customization
    /// of one material gets its own cached task.
    /// </summary>
    private static readonly Dictionary<AssetMaterialKey, Task<Material>> AssetMaterialLoadTasks = new();
    /// <summary>
    /// Identifiers recorded after a successful RPC replacement download. TryDownloadRPCAssetsAsync
    /// compares RPC item variant ids against this set to decide whether a download is still needed.
    /// </summary>
    private static readonly HashSet<Guid> VariantIdRpcDownloadReplacements = new();
    /// <summary>
    /// Tag IDs per remote variant. LoadUncachedAssetTagsAsync writes here without holding a
    /// semaphore, hence the concurrent dictionary. A variant whose lookup found nothing gets an
    /// empty array, so it is not requested again until ClearAssetModelData removes it.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, ImmutableArray<uint>> VariantIdAssetTags = new();

    /// <summary>
    /// Maps CAD instance ids to the items built for them, so a CAD removal can find its item. An
    /// instance whose content is neither an asset nor an RPC has no entry, and neither does an
    /// instance whose item creation threw.
    /// </summary>
    private readonly Dictionary<FlatWorldContentInstanceId, AssetSceneItem> _itemCadIdLookup = new();
    /// <summary>
    /// RPC replacement per RPC Guid string. AddItems fills it once per new Guid before it builds
    /// items. GetRPCReplacement and CreateRPCDataAsync use the indexer, so they throw for a Guid
    /// that AddItems has not seen.
    /// </summary>
    private readonly ConcurrentDictionary<string, RpcReplacement> _rpcReplacements = new();
    /// <summary>
    /// Its token is linked into every generation in GenerateDistributionAsync, so cancelling this
    /// source stops any running distribution whatever token the caller passed.
    /// </summary>
    private readonly CancellationTokenSource _cancelOnExitMultiPlacement = new();
    /// <summary>
    /// Starts signalled. GenerateDistributionAsync resets it for the length of a generation and
    /// sets it again in its finally block, so it is signalled whenever no generation is running.
    /// </summary>
    private readonly ManualResetEvent _multiPlacementGenerationWait = new ManualResetEvent(true);
    /// <summary>
    /// Serializes the methods that clear, confirm or preview the pending distribution, so they do
    /// not interleave on _pendingAssetDistribution.
    /// </summary>
    private readonly Lock _lock = new();
    private readonly IAssetComponentResolver _assetComponentResolver;
    private readonly ICosmosAssetDataProvider _cosmosAssetDataProvider;
    private readonly ICosmosClient _cosmosClient;
    private readonly IChaosEnvironments _chaosEnvironments;
    private readonly AssetLoader _assetLoader;
    private readonly AssetStaticData.Factories _assetStaticDataFactories;
    private readonly IEltadorKeyboard _eltadorKeyboard;
    private readonly IAssetModificator _assetModificator;
    private readonly IPaperModelFilterProvider _paperModelFilterProvider;
    private readonly PaperModelMaterialProvider _paperModelMaterialProvider;
    private readonly ILogger _logger;
    private readonly IRpcReplacementProvider _rpcReplacementProvider;
    private readonly RpcParser _rpcParser;
    private AssetsLayerSelection _selectedAssets;
    private AssetsLayerSelection _hoveredAssets;
    private AssetSceneItem _mouseOverAsset;
    private AssetDistributionState _assetDistributionState;
    private IReadOnlyCollection<AssetSceneItem> _pendingAssetDistribution;
    /// <summary>
    /// Template items built from the factories of the current distribution. They are added to the
    /// layer while the distribution is generated and removed afterwards, unless the brush is
    /// active.
    /// </summary>
    private IEnumerable<AssetSceneItem> _selectedItems = Array.Empty<AssetSceneItem>();
    private PlaceholderDistributionEventArgs _assetDistributionEventArgs;
    /// <summary>
    /// Number of placed items handled per batch update when distribution items are created or their
    /// display mode is switched. For example, 60 transforms are handled as chunks of 25, 25 and 10.
    /// </summary>
    private const int _assetDistributionChunkSize = 25;
    /// <summary>
    /// BeginMultiAssetPlacement uses a quarter of this value as the default rectangle width, that
    /// is 0.25 × 0.31415927 ≈ 0.0785.
    /// </summary>
    public const float RectangularAreaSquareWidth = 0.31415927f;
    private AssetInteractionTool? _activeTool;
    /// <summary>
    /// One pending operation per item. The PendingChanges property exposes this same dictionary
    /// read-only, and HasPendingChanges is true while it has any entry.
    /// </summary>
    private readonly Dictionary<AssetSceneItem, IAssetOperation> _pendingChanges = new();
    /// <summary>
    /// A weak handle, so the stored transformation event args do not stay alive because of this
    /// layer. Once they are collected, Target reads null and IsPlaceholderTransformActive turns
    /// false.
    /// </summary>
    private GCHandle _placeholderTransformEvent = GCHandle.Alloc(null, GCHandleType.Weak);
    private PlaceholderCreationEventArgs _assetPlacementEvent;
    private bool _isProcessingPendingChanges;
    /// <summary>
    /// Boxed group values of the items that have pending changes, recomputed by UpdateEditedGroups.
    /// The empty collection expression yields an empty immutable set.
    /// </summary>
    private ImmutableHashSet<object> _editedAssetGroups = [];

    public override string Name => "Assets";

    public EltadorScene Scene { get; }

    /// <summary>
    /// Assets and AssetsWriteable return the same child collection, one read-only and one writable.
    /// The first access creates it through GenerateChildCollection, which hooks
    /// OnAssetsCollectionChanged.
    /// </summary>
    public IReadOnlySceneItemCollection Assets => GetOrCreateChildCollection();

    private SceneItemCollection AssetsWriteable => GetOrCreateChildCollection();

    /// <summary>
    /// Scene events are subscribed directly. The local asset index and the library source state are
    /// subscribed through WeakEventHandler.Build, which takes this layer and an unsubscribe action
    /// for each handler.
    /// </summary>
    public AssetsLayer(EltadorScene scene, IAssetIndex localAssetIndex, IAssetComponentResolver assetComponentResolver,
        AssetLoader assetLoader, IAssetsTheme assetsTheme, AssetStaticData.Factories assetStaticDataFactories,
        IEltadorKeyboard eltadorKeyboard, IAssetModificator assetModificator, PaperModelMaterialProvider paperModelMaterialProvider,
        IPaperModelFilterProvider paperModelFilterProvider,
        ICosmosClient cosmosClient,
        IRpcReplacementProvider rpcReplacementProvider,
        RpcParser rpcParser,
        IAssetLibrarySourceState assetLibrarySourceState,
        ILogger logger,
        ICosmosAssetDataProvider cosmosAssetDataProvider,
        IChaosEnvironments chaosEnvironments)
        : base(scene)
    {
        Scene = scene;
        _assetComponentResolver = assetComponentResolver;
        _cosmosAssetDataProvider = cosmosAssetDataProvider;
        _chaosEnvironments = chaosEnvironments;
        _assetLoader = assetLoader;
        _assetStaticDataFactories = assetStaticDataFactories;
        _eltadorKeyboard = eltadorKeyboard;
        _assetModificator = assetModificator;
        _paperModelFilterProvider = paperModelFilterProvider;
        _paperModelMaterialProvider = paperModelMaterialProvider;
        _cosmosClient = cosmosClient;
        _rpcReplacementProvider = rpcReplacementProvider;
        _rpcParser = rpcParser;
        _logger = logger;
        Theme = assetsTheme;
        
        // ReadOnlyDictionary wraps the live _pendingChanges dictionary rather than copying it, so
        // PendingChanges reflects every later add and remove.
        PendingChanges = new ReadOnlyDictionary<AssetSceneItem, IAssetOperation>(_pendingChanges);

        scene.DragSelectionStarted += OnDragSelectionStarted;
        scene.PlaceholderTransformStarted += OnPlaceholderTransformStarted;
        scene.ModelsForceRefreshed += OnModelsForceRefreshed;
        localAssetIndex.AssetsChanged += WeakEventHandler.Build(LocalAssetIndex_OnLocalAssetsChanged, this, h => localAssetIndex.AssetsChanged -= h);
        localAssetIndex.AssetChanged += WeakEventHandler.Build<AssetChangedEventArgs>(LocalAssetIndex_OnSingleLocalAssetChanged, this,
            h => localAssetIndex.AssetChanged -= h);
        assetLibrarySourceState.LibrarySourceConfigurationChanged += WeakEventHandler.Build<AssetSourceEventArgs>(OnAssetLibrarySourceConfigurationChanged, this,
            h => assetLibrarySourceState.LibrarySourceConfigurationChanged -= h);
        // With no source given, this clears faulted package loads of every source that are already
        // in the static caches, so a new layer retries them instead of rethrowing the old
        // failures.
        RefreshFailedAssets();
    }

    private void LocalAssetIndex_OnLocalAssetsChanged(object sender, EventArgs e)
    {
        // A change anywhere in the local index retries only the failed local loads. Remote
        // failures stay cached.
        RefreshFailedAssets(AssetSourceType.Local);
    }

    private void LocalAssetIndex_OnSingleLocalAssetChanged(object sender, AssetChangedEventArgs e)
    {
        // Invalidates a single local asset by asking the scene to refresh its render models, in
        // both flag variants, and its placeholder model.
        ClearLocalAssetModel(e.AssetId);
    }

    private void OnAssetLibrarySourceConfigurationChanged(object sender, AssetSourceEventArgs e)
    {
        RefreshFailedAssets();
    }

    /// <summary>
    /// A drag selection is only observed while a selection collection exists. SwitchTool creates
    /// one for the selection and edit tools and sets it to null for the others.
    /// </summary>
    private void OnDragSelectionStarted(object sender, DragSelectionEventArgs e)
    {
        if (SelectedAssets == null)
            return;

        e.Subscribe(new DragSelectObserver(SelectedAssets, _eltadorKeyboard));
    }

    /// <summary>
    /// Only transforms of asset items are remembered. Raising the property change lets bindings
    /// read IsPlaceholderTransformActive again from the new event args.
    /// </summary>
    private void OnPlaceholderTransformStarted(object sender, PlaceholderTransformationEventArgs e)
    {
        if (e.Item is not AssetSceneItem)
            return;
        
        _placeholderTransformEvent.Target = e;
        OnPropertyChanged(nameof(IsPlaceholderTransformActive));
    }

    /// <summary>
    /// Only asset render model keys are kept, so placeholder keys in the same refresh do not evict
    /// any cached data.
    /// </summary>
    private void OnModelsForceRefreshed(object sender, ModelKeysEventArgs e)
    {
        ClearAssetModelData(e.ModelKeys.OfType<AssetSceneItem.RenderModelKey>()
            .Select(key => (key.AssetModelKey.VariantId, key.AssetModelKey.Source)));
    }

    /// <summary>
    /// Evicts everything cached for the given variants. Remote ids first go, as one batch, to the
    /// Cosmos provider's RefreshCachedAssets and lose their cached tags. Every key then loses its
    /// package load task, its material tasks and its static data. For example, (A, Remote) and (B,
    /// Local) refresh A remotely, drop A's tags, and clear the tasks and metadata of both.
    /// </summary>
    private void ClearAssetModelData(IEnumerable<(Guid VariantId, AssetSourceType Source)> modelKeys)
    {
        // Variant IDs data is downloaded all at once so we need to remove all of them
        var remoteVariantIds = modelKeys.Where(key => key.Source == AssetSourceType.Remote).Select(key => key.VariantId).ToArray();
        _cosmosAssetDataProvider.RefreshCachedAssets(remoteVariantIds);
        foreach (var vId in remoteVariantIds)
        {
            VariantIdAssetTags.TryRemove(vId, out _);
        }
        
        // Remove asset data for all variant ids
        foreach (var variantKey in modelKeys)
        {
            VariantIdAssetDataLoadTasks.Remove((variantKey.VariantId, variantKey.Source));
            // The matching keys are copied to a list before the removals, because removing entries
            // from a Dictionary while its Keys are being enumerated throws
            // InvalidOperationException.
            AssetMaterialLoadTasks.Keys
                .Where(key => (key.AssetId, key.Source) == (variantKey.VariantId, variantKey.Source))
                .ToList()
                .ForEach(key =>
            {
                _assetLoader.UncacheMaterial(key.AssetId, AssetSourceType.Local, key.MaterialName);
                AssetMaterialLoadTasks.Remove(key);
            });
            VariantIdAssetMetadata.Remove((variantKey.VariantId, variantKey.Source));
        }
    }

    public void ClearLocalAssetModel(Guid assetId)
    {
        // All three keys share the one local asset id. The scene is asked to refresh the render
        // models for both flag values and the placeholder model.
        var identifier = new AssetModelKey(assetId, AssetSourceType.Local);
        Scene.ForceModelRefresh([
            new AssetSceneItem.RenderModelKey(identifier, true),
            new AssetSceneItem.RenderModelKey(identifier, false),
            new AssetSceneItem.PlaceholderKey(assetId, AssetSourceType.Local)
        ]);
    }

    /// <summary>
    /// Only faulted tasks count, so loads that are still running or that succeeded stay cached.
    /// Given a source, only failures of that source are retried, for example Local when the local
    /// index changes. Given null, failures of every source are retried.
    /// </summary>
    public void RefreshFailedAssets(AssetSourceType? source = null)
    {
        var remoteAssetsToRefresh = VariantIdAssetDataLoadTasks
            .Where(t => t.Value.IsFaulted && (source == null || t.Key.Source == source.Value))
            .Select(t => t.Key)
            .ToArray();
        ClearAssetModelData(remoteAssetsToRefresh);

        // Invalidating the scene afterwards lets items that failed request their data again.
        InvalidateScene();
    }

    protected override SceneItemCollection GenerateChildCollection()
    {
        var childCollection = base.GenerateChildCollection();
        childCollection.CollectionChanged += OnAssetsCollectionChanged;
        return childCollection;
    }

    /// <summary>
    /// Keeps the selection and hover sets consistent with the layer's children. Added items need no
    /// handling, and nothing is done while both sets are null.
    /// </summary>
    private void OnAssetsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        if (SelectedAssets == null && HoveredAssets == null)
            return;

        using var batchScope = Scene.BeginBatchUpdate();

        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Remove:
                var removedItems = e.OldItems.OfType<AssetSceneItem>().ToArray();
                SelectedAssets?.RemoveRange(removedItems);
                HoveredAssets?.RemoveRange(removedItems);
                break;
            // Reset carries no OldItems, so each set is pruned to the items still present in
            // Assets.
            case NotifyCollectionChangedAction.Reset:
                SelectedAssets?.RemoveRange(SelectedAssets.Except(Assets.OfType<AssetSceneItem>()).ToArray());
                HoveredAssets?.RemoveRange(HoveredAssets.Except(Assets.OfType<AssetSceneItem>()).ToArray());
                break;
        }
    }

    public IAssetsTheme Theme { get; }

    public bool IsPlaceholderTransformActive =>
        _placeholderTransformEvent.Target is PlaceholderTransformationEventArgs { IsActive: true };

    #region Selected and assets

    /// <summary>
    /// A change of the selection object notifies every asset, in one batch, that its interactivity
    /// may have changed. Adding to or removing from the same selection object does not go through
    /// this setter.
    /// </summary>
    public AssetsLayerSelection SelectedAssets
    {
        get => _selectedAssets;
        set
        {
            if (!SetEffectCollection(ref _selectedAssets, value))
                return;

            using var batchScope = Scene.BeginBatchUpdate();
            foreach (var asset in Assets.Cast<AssetSceneItem>())
            {
                asset.OnIsInteractiveChanged();
            }
        }
    }

    public AssetsLayerSelection HoveredAssets
    {
        get => _hoveredAssets;
        set => SetEffectCollection(ref _hoveredAssets, value);
    }

    public AssetSceneItem MouseOverAsset
    {
        get => _mouseOverAsset;
        private set => SetProperty(ref _mouseOverAsset, value);
    }

    #endregion

    #region Properties affecting all items in the collection

    public event EventHandler<NotifyCollectionChangedEventArgs> SelectedAssetsChanged;
    public event EventHandler<NotifyCollectionChangedEventArgs> HoveredAssetsChanged;

    /// <summary>
    /// Swaps one effect collection for another. It moves the CollectionChanged handler from the old
    /// object to the new one, updates the effects of items in either collection, and raises a Reset
    /// through RaiseEffectCollectionChanged. It returns false when the same object is set again.
    /// For example, replacing {A,B} with {B,C} updates A, B and C once each.
    /// </summary>
    private bool SetEffectCollection(
        ref AssetsLayerSelection field,
        AssetsLayerSelection value,
        [CallerMemberName] string propertyName = "")
    {
        if (ReferenceEquals(field, value))
            return false;

        // Concat captures the old collection object before the field is reassigned, so the old
        // items are still included when this sequence is enumerated later.
        var changedItems = (field ?? []).Concat(value ?? []);

        if (field != null)
        {
            field.CollectionChanged -= OnEffectsCollectionChanged;
        }

        SetProperty(ref field, value, propertyName);

        if (value != null)
        {
            value.CollectionChanged += OnEffectsCollectionChanged;
        }

        if (changedItems.Any())
        {
            UpdateEffectsFor(changedItems.Distinct());
            RaiseEffectCollectionChanged(value, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        return true;
    }

    /// <summary>
    /// Forwards the change to the matching public event and then updates effects. A Reset lists no
    /// items, so every asset is refreshed; otherwise only the added and removed items are
    /// refreshed.
    /// </summary>
    private void OnEffectsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        RaiseEffectCollectionChanged(sender, e);
        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            UpdateEffectsFor(Assets.Cast<AssetSceneItem>());
            return;
        }

        IEnumerable<AssetSceneItem> changed = Enumerable.Empty<AssetSceneItem>();
        if (e.NewItems != null)
        {
            changed = changed.Concat(e.NewItems.Cast<AssetSceneItem>());
        }

        if (e.OldItems != null)
        {
            changed = changed.Concat(e.OldItems.Cast<AssetSceneItem>());
        }

        UpdateEffectsFor(changed);
    }

    /// <summary>
    /// Picks the event by comparing references with the current properties. A sender that matches
    /// neither raises nothing.
    /// </summary>
    private void RaiseEffectCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        if (ReferenceEquals(sender, SelectedAssets))
        {
            SelectedAssetsChanged?.Invoke(this, e);
            return;
        }

        if (ReferenceEquals(sender, HoveredAssets))
        {
            HoveredAssetsChanged?.Invoke(this, e);
        }
    }


    private void UpdateEffectsFor(IEnumerable<AssetSceneItem> changed)
    {
        using var batchScope = Scene.BeginBatchUpdate();
        foreach (var asset in changed)
        {
            asset.OnEffectChanged();
        }
    }

    #endregion

    #region Interaction with model items

    /// <summary>
    /// Routes renderer interaction events. A MouseLeave clears MouseOverAsset only when it still
    /// points at the same item, so a late leave from the previous item does not undo a newer enter.
    /// Read-only items ignore MouseDown.
    /// </summary>
    internal void OnAssetMouseInteraction(
        AssetSceneItem item,
        EntityInteractionEventKind change,
        EltadorAPI.EntityMouseInteractionParams interactionParams)
    {
        switch (change)
        {
            case EntityInteractionEventKind.HoverEnter:
                HoveredAssets?.Add(item);
                break;
            case EntityInteractionEventKind.HoverExit:
                HoveredAssets?.Remove(item);
                break;
            case EntityInteractionEventKind.MouseEnter:
                MouseOverAsset = item;
                break;
            case EntityInteractionEventKind.MouseLeave:
                if (ReferenceEquals(MouseOverAsset, item))
                {
                    MouseOverAsset = null;
                }

                break;
            case EntityInteractionEventKind.MouseDown:
                if (!item.IsReadOnly)
                {
                    // With an edit tool active, the click moves the edit target. The previous
                    // target goes back to Full display unless it has a pending change, and the
                    // clicked item becomes the only selection, shown as a placeholder. SwitchTool
                    // creates a selection for every edit tool, which SelectOnly here relies on.
                    if (PlaceholderEditKind != null)
                    {
                        var editKind = PlaceholderEditKind.GetValueOrDefault();
                        using var batch = Scene.BeginBatchUpdate();
                        if (Scene.PlaceholderEditState?.Item is AssetSceneItem previouslyActive &&
                            !PendingChanges.ContainsKey(previouslyActive))
                        {
                            previouslyActive.DisplayMode = AssetDisplayMode.Full;
                        }

                        SelectedAssets.SelectOnly(item);
                        item.DisplayMode = AssetDisplayMode.Placeholder;
                        Scene.PlaceholderEditState = new PlaceholderEditState(editKind, item);
                    }
                    else if (interactionParams.ClickedMouseButtons != EltadorAPI.EntityMouseInteractionMouseButton.Right ||
                             SelectedAssets?.Contains(item) != true)
                    {
                        if (SelectedAssets != null &&
                            interactionParams.ClickedMouseButtons is EltadorAPI.EntityMouseInteractionMouseButton.Left or EltadorAPI.EntityMouseInteractionMouseButton.Right)
                        {
                            // With Ctrl held, the item is toggled: Remove returns false when it
                            // was absent, and it is then added. Without Ctrl, a click on the
                            // single selected item clears the selection, for example {A} with A
                            // last selected. Any other case selects the item alone, so {A,B}
                            // clicked on A becomes {A}.
                            if (_eltadorKeyboard.IsCtrlPressed)
                            {
                                if (!SelectedAssets.Remove(item))
                                {
                                    SelectedAssets.Add(item);
                                }
                            }
                            else if (SelectedAssets.Count == 1 && ReferenceEquals(SelectedAssets.LastSelected, item))
                            {
                                SelectedAssets.Clear();
                            }
                            else
                            {
                                SelectedAssets.SelectOnly(item);
                            }
                        }
                    }
                }

                break;
        }
    }

    #endregion

    #region Asset lifecycle

    /// <summary>
    /// Applies an incremental CAD update. Removed instances are read from the previous snapshot
    /// because the current one no longer holds them. Added instances are built from the current
    /// snapshot, and the per-instance creation errors from AddItems are returned.
    /// </summary>
    public ICollection<Exception> ApplyCadUpdate(EltadorScene.CadUpdate update)
    {
        var snapshot = update.CurrentSnapshot;

        foreach (var removedInstanceId in update.RemovedInstances)
        {
            var content = update.PreviousSnapshot.Instances[removedInstanceId].Content;
            if (update.PreviousSnapshot.Contents[content] is ExportedAsset or ExportedRpc)
            {
                // A removed asset or RPC instance may never have been added, for example after an
                // earlier AddItems failure caught for that instance; it is skipped.
                if (!_itemCadIdLookup.Remove(removedInstanceId, out var item))
                {
                    continue;
                }

                AssetsWriteable.Remove(item);
                if (ReferenceEquals(Scene.PlaceholderEditState?.Item, item))
                {
                    Scene.PlaceholderEditState = null;
                }

                // A removed item also loses its pending operation. HasPendingChanges is raised
                // only when this removal emptied the dictionary, because that is the only case
                // where the value changed.
                if (_pendingChanges.Remove(item))
                {
                    if (item.Group != null)
                    {
                        UpdateEditedGroups();
                    }

                    if (!HasPendingChanges)
                    {
                        OnPropertyChanged(nameof(HasPendingChanges));
                    }
                }
            }
        }

        return AddItems(update.AddedInstances.ToDictionary(id => id, id => snapshot.Instances[id]), snapshot.Contents);

    }

    /// <summary>
    /// Rebuilds the layer from a full snapshot: it clears the edit target, every child and the
    /// instance lookup, then adds all instances. A null snapshot leaves the layer empty and returns
    /// no errors.
    /// </summary>
    public ICollection<Exception> ApplyCadUpdate(FlatWorldSnapshot snapshot)
    {
        Scene.PlaceholderEditState = null;
        AssetsWriteable.Clear();
        _itemCadIdLookup.Clear();

        return snapshot != null
            ? AddItems(snapshot.Instances, snapshot.Contents)
            : [];
    }

    public Task LoadUncachedAssetTagsAsync(FlatWorldSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        // Collects the distinct variant ids of remote asset contents in the snapshot. RPCs and
        // local assets have no remote tags and are skipped.
        var remoteAssetVariantIds = snapshot.Instances.Values.Select(id => snapshot.Contents[id.Content])
            .OfType<ExportedAsset>()
            .Where(asset => asset.Source == AssetSourceType.Remote)
            .Select(asset => asset.Id)
            .Distinct()
            .ToArray();
        return LoadUncachedAssetTagsAsync(remoteAssetVariantIds, cancellationToken);
    }

    /// <summary>
    /// Fetches tags only for the variants not yet cached, in one request. A failed request is
    /// logged and treated like an empty response, while cancellation propagates before anything is
    /// written.
    /// </summary>
    private async Task LoadUncachedAssetTagsAsync(IEnumerable<Guid> variantIds, CancellationToken cancellationToken = default)
    {
        var uncachedVariantIds = variantIds.Where(id => !VariantIdAssetTags.ContainsKey(id)).ToArray();
        if (uncachedVariantIds.Length == 0)
            return;

        ImmutableDictionary<Guid, ImmutableArray<uint>> cosmosTagResponse = ImmutableDictionary<Guid, ImmutableArray<uint>>.Empty;

        try
        {
            cosmosTagResponse = await _cosmosAssetDataProvider.GetTagIdsAsync(
                uncachedVariantIds,
                cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogException(ex);
        }

        // Every requested id gets an entry, so later GetTagIds calls do not throw for it. Ids
        // missing from the response are stored as empty with a warning. For example, a request for
        // [A, B] answered only for A stores A's tags and an empty array for B.
        foreach (var variantId in uncachedVariantIds)
        {
            if (cosmosTagResponse.TryGetValue(variantId, out var tagIds))
                VariantIdAssetTags[variantId] = tagIds;
            else
            {
                VariantIdAssetTags[variantId] = ImmutableArray<uint>.Empty;
                _logger.LogWarning($"No tag IDs found for asset: {variantId}.");
            }
        }
    }

    /// <summary>
    /// Builds items for the given instances. RPC replacements are resolved first for each new RPC
    /// Guid. Each instance is then wrapped in its own try block, so one failing instance is
    /// reported in the returned list while the others are still added.
    /// </summary>
    private List<Exception> AddItems(
        IDictionary<FlatWorldContentInstanceId, FlatWorldContentInstance> instances,
        IDictionary<FlatWorldContentId, ExportedModelContent> contents)
    {
        // Builds an RPC item. When the replacement asks for random rotation, it seeds Random with
        // the hash of the instance position, taken from the translation column as transform ×
        // (0,0,0,1), so one position yields the same angle while that hash stays the same. The
        // angle lies in [0, 2π), and multiplying on the right rotates about the item's local Z
        // axis.
        AssetSceneItem CreateRpcItem(ExportedRpc rpc, RpcReplacement replacement, dmat4 transform)
        {
            if (replacement.RandomRotation)
            {
                var position = (transform * dvec4.UnitW).xyz;
                var angle = new Random(position.GetHashCode()).NextDouble() * 2 * Math.PI;
                transform *= dmat4.RotateZ(angle);
            }

            return new RPCSceneItem(rpc, this, AssetSourceType.Remote, replacement.Identifier, "RPC " + rpc.Guid,
                transform.ToFloatMat4());
        }

        // The query is lazy and reads _rpcReplacements while the loop below writes to it. A
        // ConcurrentDictionary allows that, and DistinctBy keeps each Guid to one parser call.
        var rpcs = instances.Select(x => contents[x.Value.Content])
            .OfType<ExportedRpc>()
            .DistinctBy(rpc => rpc.Guid)
            .Where(rpc => !_rpcReplacements.ContainsKey(rpc.Guid));
        foreach (var rpc in rpcs)
        {
            _rpcReplacements[rpc.Guid] = _rpcParser.Get(rpc.Guid);
        }
        var exceptions = new List<Exception>();

        foreach (var (id, instance) in instances)
        {
            try
            {
                AssetSceneItem item;
                if (contents[instance.Content] is ExportedAsset content)
                {
                    item = new AssetSceneItem(this, id, instance, content);
                }
                else if (contents[instance.Content] is ExportedRpc externalContent)
                {
                    item = CreateRpcItem(externalContent, _rpcReplacements[externalContent.Guid], instance.Transformation);
                }
                else
                {
                    continue;
                }

                // The item is added to the layer before its lookup entry is written, so an
                // instance whose Add throws leaves no lookup entry behind.
                AssetsWriteable.Add(item);
                _itemCadIdLookup[id] = item;
            }
            catch (Exception exception)
            {
                exceptions.Add(exception);
            }
        }

        return exceptions;
    }

    /// <summary>
    /// Downloads RPC replacements only when some RPC item's variant id has no download record and
    /// the Cosmos client reports being online. It then requests every non-empty identifier passed
    /// in, records the successes, and logs one error if any download failed.
    /// </summary>
    private async Task TryDownloadRPCAssetsAsync(IEnumerable<RpcReplacement> rpcReplacements)
    {
        var pendingDownload = Assets
                            .OfType<RPCSceneItem>()
                            .Select(asset => asset.VariantId)
                            .Where(id => !VariantIdRpcDownloadReplacements.Contains(id))
                            .ToArray()
                            .Length != 0;
        if(pendingDownload)
        {
            pendingDownload = (await _cosmosClient.GetApplicationStateAsync()).ConnectionInfo.Online;
        }

        if (!pendingDownload)
        {
            return;
        }

        var ids = rpcReplacements.Select(r => r.Identifier).Where(r => r != Guid.Empty).ToArray();
        if (ids.Any())
        {
            var (success, fail) = await _rpcReplacementProvider.DownloadRpcReplacementsToCacheAsync(ids);
            foreach (var id in success)
            {
                VariantIdRpcDownloadReplacements.Add(id);
            }
            if (fail.Any())
            {
                _logger.LogError("RPC Replacement download failed.");
            }
        }
    }

    /// <summary>
    /// Warms the static data cache for many variants at once while holding the metadata semaphore.
    /// Remote variants are fetched in one batched request, and local variants are loaded in
    /// parallel. A lookup's Count is its number of source groups, so zero means every variant was
    /// already cached.
    /// </summary>
    public async Task CacheStaticDataAsync(
        (Guid VariantId, AssetSourceType Source)[] variants,
        CancellationToken cancellationToken = default)
    {
        await _assetMetadataSemaphore.WaitAsync(cancellationToken);
        try
        {
            var newVariantIdsBySource = variants
                .Where(t => !VariantIdAssetMetadata.ContainsKey(t))
                .Distinct()
                .ToLookup(t => t.Source);
            if (newVariantIdsBySource.Count == 0)
                return;

            Task[] tasks = [
                newVariantIdsBySource.Contains(AssetSourceType.Remote)
                    ? CacheRemoteDataAsync(newVariantIdsBySource[AssetSourceType.Remote].Select(t => t.VariantId)
                        .ToArray(), cancellationToken)
                    : Task.CompletedTask,
                newVariantIdsBySource.Contains(AssetSourceType.Local)
                    ? Task.WhenAll(newVariantIdsBySource[AssetSourceType.Local].Select(t =>
                        LoadLocalStaticDataAsync(t.VariantId, cancellationToken)))
                    : Task.CompletedTask,
            ];
            await Task.WhenAll(tasks);
        }
        finally
        {
            _assetMetadataSemaphore.Release();
        }
    }

    /// <summary>
    /// Returns cached static data, loading it on a miss while holding the metadata semaphore. With
    /// batching on, a remote miss also fetches every other remote asset in the layer that lacks
    /// static data. For example, uncached remote A and B plus a request for C give one request for
    /// [A, B, C].
    /// </summary>
    public async Task<IAssetStaticData> GetStaticDataAsync(
        Guid variantId,
        AssetSourceType source,
        bool batchRemoteQueries = true,
        CancellationToken cancellationToken = default)
    {
        await _assetMetadataSemaphore.WaitAsync(cancellationToken);
        try
        {
            if (VariantIdAssetMetadata.TryGetValue((variantId, source), out var metadata))
                return metadata;
            if (source == AssetSourceType.Remote)
            {
                var remoteVariantIds = (batchRemoteQueries
                        ? Assets.OfType<AssetSceneItem>()
                            .Where(asset => asset.Source == AssetSourceType.Remote)
                            .Where(asset => !VariantIdAssetMetadata.ContainsKey((asset.VariantId, asset.Source)))
                            .Select(asset => asset.VariantId)
                            .Append(variantId)
                        : [variantId])
                    .Distinct()
                    .ToArray();
                await CacheRemoteDataAsync(remoteVariantIds, cancellationToken);
            }
            else
            {
                await LoadLocalStaticDataAsync(variantId, cancellationToken);
            }

            // The final lookup uses the indexer, so it throws when the load stored nothing under
            // this exact variant and source.
            return VariantIdAssetMetadata[(variantId, source)];
        }
        finally
        {
            _assetMetadataSemaphore.Release();
        }
    }

    private async Task CacheRemoteDataAsync(Guid[] newVariantIds, CancellationToken cancellationToken)
    {
        if (newVariantIds.Length == 0)
            return;
        // The whole batch comes back as one static data object, which is then stored under every
        // requested id.
        var assetStaticData = await _cosmosAssetDataProvider.GetAssetStaticDataAsync(newVariantIds, cancellationToken);
        newVariantIds.ForEach(id => VariantIdAssetMetadata[(id, AssetSourceType.Remote)] = assetStaticData);
    }

    private async Task LoadLocalStaticDataAsync(Guid variantId, CancellationToken cancellationToken)
    {
        // Resolves the local definition through the resolver's local definition loader and
        // converts it with the static data factory. The caller holds the metadata semaphore.
        var assetDefinition = await _assetComponentResolver.ResolveAssetDefinitionLoader(AssetSourceType.Local)
            .GetDefinitionAsync(variantId, -1, cancellationToken);
        var metadata = _assetStaticDataFactories.FromAssetDefinition(assetDefinition);
        VariantIdAssetMetadata[(variantId, AssetSourceType.Local)] = metadata;
    }

    /// <summary>
    /// True for remote variants tagged as high-complexity vegetation in the current environment; their
    /// models are rendered as vegetation. Variants whose tags were not loaded count as not tagged.
    /// </summary>
    public bool NeedsAggressiveLod(Guid variantId, AssetSourceType assetSourceType)
    {
        return assetSourceType is not AssetSourceType.Local
            && VariantIdAssetTags.TryGetValue(variantId, out var tagIds)
            && tagIds.Contains(HighComplexityVegitationTagId.Get(_chaosEnvironments.Current));
    }

    /// <summary>
    /// Local assets carry no tags, so an empty array is returned for them. Remote lookups use the
    /// indexer and throw KeyNotFoundException unless LoadUncachedAssetTagsAsync has run for that
    /// variant. PassesPaperModelFilter depends on this.
    /// </summary>
    public ImmutableArray<uint> GetTagIds(Guid variantId, AssetSourceType assetSourceType)
    {
        if (assetSourceType is AssetSourceType.Local)
        {
            return ImmutableArray<uint>.Empty;
        }
        return VariantIdAssetTags[variantId];
    }

    public Task<AssetPackage> GetAssetPackageAsync(
        AssetSceneItem item,
        CancellationToken cancellationToken = default)
    {
        return GetAssetPackageAsync(item.VariantId, item.Source, cancellationToken);
    }

    /// <summary>
    /// Holds the semaphore only while finding or creating the load task and awaits it after
    /// release, so a slow package load does not block lookups for other variants.
    /// </summary>
    public async Task<AssetPackage> GetAssetPackageAsync(
        Guid variantId,
        AssetSourceType source,
        CancellationToken cancellationToken = default)
    {
        await _assetRendererDataSemaphore.WaitAsync(cancellationToken);
        Task<AssetPackage> loadTask;
        try
        {
            if (!VariantIdAssetDataLoadTasks.TryGetValue((variantId, source), out loadTask))
            {
                if (source == AssetSourceType.Remote)
                {
                    // A remote miss downloads every uncached remote asset in the layer in one
                    // batch. The requested variant must be one of the layer's remote items,
                    // otherwise no task is stored for it and the indexer that follows throws.
                    await LoadUncachedCosmosAssetPackagesAsync(cancellationToken);
                    loadTask = VariantIdAssetDataLoadTasks[(variantId, source)];
                }
                else
                {
                    VariantIdAssetDataLoadTasks[(variantId, source)] = loadTask = GetLocalAssetPackageAsync(variantId);
                }
            }
        }
        finally
        {
            _assetRendererDataSemaphore.Release();
        }

        return await loadTask;
    }
    
    /// <summary>
    /// ExceptBy compares each id, paired with Remote, against the dictionary keys, and it also
    /// drops duplicate ids, so each uncached remote variant is downloaded once.
    /// </summary>
    private async Task LoadUncachedCosmosAssetPackagesAsync(CancellationToken cancellationToken)
    {
        var variantIds = Assets.OfType<AssetSceneItem>()
            .Where(asset => asset.Source == AssetSourceType.Remote)
            .Select(asset => asset.VariantId)
            .ExceptBy(VariantIdAssetDataLoadTasks.Keys, id => (id, AssetSourceType.Remote))
            .ToArray();
        if (variantIds.Length == 0)
            return;

        _logger.LogInformation($"Loading {variantIds.Length} uncached remote asset packages...");
        var result = await _cosmosAssetDataProvider.DownloadAssetsToCacheAsync(variantIds, cancellationToken);

        // A cancelled call stores nothing, so the next call downloads these variants again.
        cancellationToken.ThrowIfCancellationRequested();

        foreach (var (variantId, _) in result.Succeeded)
        {
            // Package loads start with CancellationToken.None because the tasks are shared through
            // the cache, and one caller's cancellation must not fault them for everyone else.
            VariantIdAssetDataLoadTasks[(variantId, AssetSourceType.Remote)] = _cosmosAssetDataProvider.LoadAssetPackageAsync(variantId, CancellationToken.None);
        }

        foreach (var (variantId, exception) in result.Failed)
        {
            // Failures are cached as faulted tasks that carry an AssetPackageException, reusing
            // the provider's exception when it already has that type. RefreshFailedAssets later
            // finds and evicts them.
            var exceptionForTask = exception as AssetPackageException ?? new AssetPackageException(variantId, AssetSourceType.Remote,
                "Failed to download asset", exception);
            VariantIdAssetDataLoadTasks[(variantId, AssetSourceType.Remote)] = Task.FromException<AssetPackage>(exceptionForTask);
        }
    }

    /// <summary>
    /// Resolves the local file path, then loads the package on a task created with LongRunning. Any
    /// failure, including the path lookup, surfaces as an AssetPackageException for this asset.
    /// </summary>
    private async Task<AssetPackage> GetLocalAssetPackageAsync(Guid assetId)
    {
        string assetFilePath;
        try
        {
            assetFilePath = await _assetComponentResolver.ResolveAssetFileProvider(AssetSourceType.Local)
                .GetFilePathAsync(assetId);
            return await Task.Factory.StartNew(() =>
            {
                return _assetLoader.LoadAssetPackage(assetFilePath, assetId, assetId);
            }, TaskCreationOptions.LongRunning);
        }
        catch (Exception e)
        {
            throw new AssetPackageException(assetId, AssetSourceType.Local, "Error Retrieving Local Asset Package.", e);
        }
    }

    /// <summary>
    /// Loads a material once per key and reuses it. An AlternativeMaterial customization replaces
    /// the requested index before the name is read. The paper-model conversion is applied after the
    /// cached task completes, so the cache holds only base materials.
    /// </summary>
    public async Task<Material> GetAssetMaterialAsync(
        AssetSourceType sourceType,
        AssetPackage assetPackage,
        bool paperModel,
        int materialIndex,
        IMaterialCustomizationData materialCustomization = null,
        CancellationToken cancellationToken = default)
    {
        if (materialCustomization is AlternativeMaterial alternativeMaterial)
        {
            materialIndex = alternativeMaterial.MaterialIndex;
        }

        // An out-of-range index throws here, before the semaphore is taken.
        var materialName = assetPackage.AssetDefinition.Materials[materialIndex];

        var materialKey = new AssetMaterialKey(assetPackage.Id, sourceType, materialName, materialCustomization);
        Task<Material> loadMaterialTask;
        await _assetMaterialSemaphore.WaitAsync(cancellationToken);
        try
        {
            if (!AssetMaterialLoadTasks.TryGetValue(materialKey, out loadMaterialTask))
            {
                // Task.Run gets no token, so a cancelled caller does not fault the cached task
                // that other callers share.
                AssetMaterialLoadTasks[materialKey] = loadMaterialTask = Task.Run(() =>
                {
                    var materialPackage = assetPackage.MaterialPackages[materialIndex].Value;
                    var materialLoadingExceptions = new List<Exception>();
                    ExportedMaterial unpackedMaterial = _assetLoader.UnpackMaterial(assetPackage.Id,
                        sourceType,
                        materialPackage,
                        materialLoadingExceptions);
                    var mp = unpackedMaterial.Material;
                    var tp = unpackedMaterial.Texture;
                    // A partial material customization overrides only the diffuse RGB of the
                    // unpacked material data.
                    if (materialCustomization is PlacedAssetPartialMaterial partialMaterial)
                    {
                        mp.diffuseColorR = partialMaterial.Albedo_R;
                        mp.diffuseColorG = partialMaterial.Albedo_G;
                        mp.diffuseColorB = partialMaterial.Albedo_B;
                    }

                    var material = new Material
                    {
                        Name = materialName,
                        MaterialData = mp,
                        TextureData = tp
                    };

                    // Loading problems are reported to the scene as material warnings, and the
                    // material is still returned.
                    foreach (var exception in materialLoadingExceptions)
                    {
                        Scene.OnMaterialWarning(material, exception);
                    }

                    return material;
                });
            }
        }
        finally
        {
            _assetMaterialSemaphore.Release();
        }

        var baseMaterial = await loadMaterialTask;

        return paperModel
            ? _paperModelMaterialProvider.GetPaperModelMaterialFor(baseMaterial)
            : baseMaterial;
    }

    /// <summary>
    /// Remote tags must be loaded for this to work, since GetTagIds throws for a remote variant
    /// with no cached tags.
    /// </summary>
    internal bool PassesPaperModelFilter(AssetModelKey assetModelKey, CadPersistentId? persistentId)
    {
        var tagIds = GetTagIds(assetModelKey.VariantId, assetModelKey.Source);
        return _paperModelFilterProvider.PassesFilter(persistentId, tagIds);
    }

    public RpcReplacement GetRPCReplacement(string Guid)  => _rpcReplacements[Guid];

    /// <summary>
    /// Builds renderer data for one RPC instance while holding the RPC semaphore. It first tries to
    /// download the replacements so the cached model path is available, then combines the
    /// replacement's settings with the exported RPC's settings.
    /// </summary>
    public async Task<RpcData> CreateRPCDataAsync(ExportedRpc exportedRpc, bool paperModel,
        CancellationToken cancellationToken)
    {
        await _rpcReplacementsSemaphore.WaitAsync(cancellationToken);

        try
        {
            await TryDownloadRPCAssetsAsync(_rpcReplacements.Values);

            var rpcReplacement = _rpcReplacements[exportedRpc.Guid];
            // The box fit is applied only when the replacement asks for it and the exported RPC
            // does not ignore it.
            var fitAabb = rpcReplacement.FitAabb && !exportedRpc.IgnoreFitAabb;
            var familyClass =  _rpcParser.IsFoliage(exportedRpc.Guid)
                ? FamilyClass.Foliage
                : FamilyClass.None;
            var pathToCachedAsset = _rpcReplacementProvider.GetPathToCachedAssetModel(rpcReplacement.Identifier);

            RpcData rpc = new()
            {
                FamilyClass = familyClass,
                Guid = exportedRpc.Guid,
                FitAabb = fitAabb,
                HeightInFeet = exportedRpc.HeightInFeet,
                ReplacedContentFilename = pathToCachedAsset,
                BbSize = exportedRpc.BbSize,
                IsWhiteMode = paperModel,
            };
            return rpc;
        }
        finally
        {
            _rpcReplacementsSemaphore.Release();
        }
    }
    #endregion

    #region Asset placement

    public AssetDistributionState AssetDistributionState
    {
        get => _assetDistributionState;
        private set => SetProperty(ref _assetDistributionState, value);
    }

    /// <summary>
    /// Starts a distribution session, which requires the multi-asset placement tool to be active. A
    /// zero rectangle width is first set to a quarter of RectangularAreaSquareWidth, about 0.0785.
    /// The returned event args are kept for GenerateDistributionAsync.
    /// </summary>
    public PlaceholderDistributionEventArgs BeginMultiAssetPlacement()
    {
        if (ActiveTool != AssetInteractionTool.MultiAssetPlacement)
        {
            throw new InvalidOperationException("Multi asset placement tool is not active");
        }

        if (Scene.DistributionAreaRectangleWidth == 0)
        {
            Scene.DistributionAreaRectangleWidth = 0.25f * RectangularAreaSquareWidth;
        }

        _assetDistributionEventArgs = Scene.BeginPlaceholderDistribution();
        return _assetDistributionEventArgs;
    }

    /// <summary>
    /// Generates a placement distribution for the items produced by the factories, inside the area
    /// opened by BeginMultiAssetPlacement. It fails when no area was opened. The caller's token is
    /// linked with the exit token, so either one stops the generation.
    /// </summary>
    public async Task GenerateDistributionAsync(
        IDictionary<AssetModelKey, Func<AssetSceneItem>> sceneItemFactories,
        MultiAssetPlacementDistributionType distributionType,
        float density,
        bool randomRotation,
        float randomScaleFactor,
        float randomTiltAngle,
        float maximumOverlap,
        bool shouldRegenerate = false,
        CancellationToken cancellationToken = default)
    {
        var distributionEvent = _assetDistributionEventArgs ?? throw new InvalidOperationException("No distribution area available.");

        _multiPlacementGenerationWait.Reset();
        var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _cancelOnExitMultiPlacement.Token);
        var linkedCancellationToken = cts.Token;

        try
        {
            // Only remote keys are collected here; LoadUncachedAssetTagsAsync then skips the ones
            // already cached.
            var uncachedVariantIds = sceneItemFactories.Keys
                .Where(assetModelKey => assetModelKey.Source == AssetSourceType.Remote)
                .Select(assetModelKey => assetModelKey.VariantId)
                .ToArray();
            if (uncachedVariantIds.Length > 0)
            {
                await LoadUncachedAssetTagsAsync(uncachedVariantIds, linkedCancellationToken);
            }

            _selectedItems = sceneItemFactories.Values.Select(factory => factory()).ToArray();

            // Any earlier pending distribution is cleared before the state turns Generating,
            // because ClearPendingAssetDistributionPlaceholders throws while generating.
            using (Scene.BeginBatchUpdate())
            {
                ClearPendingAssetDistributionPlaceholders();
                AssetsWriteable.AddRange(_selectedItems);
            }

            AssetDistributionState = AssetDistributionState.Generating;

            var placeholders = _selectedItems.Select(si => si.PlaceholderModelKey);

            // With the brush active, nothing is generated here: the state stays Generating and the
            // finally block keeps the template items in the layer.
            if (!Scene.IsBrushActive)
            {
                var distribution = await distributionEvent.GeneratePlaceholderDistributionAsync(placeholders, distributionType, density, randomRotation, maximumOverlap, linkedCancellationToken);
                var reasonableResults = HandleDistributionPlacement(distribution, _selectedItems, linkedCancellationToken);
                _pendingAssetDistribution = reasonableResults;
                // An empty result goes straight back to Idle, so confirm and preview see nothing
                // to act on.
                AssetDistributionState = reasonableResults.Count > 0 ? AssetDistributionState.PendingDistribution : AssetDistributionState.Idle;
            }
        }
        catch (Exception ex)
        {
            // Cancellation is not logged, but every failure resets the state to Idle and is
            // rethrown.
            if (ex is not OperationCanceledException)
            {
                _logger.LogException(ex);
            }

            AssetDistributionState = AssetDistributionState.Idle;

            throw;
        }
        finally
        {
            if (Scene.IsBrushActive == false)
            {
                AssetsWriteable.RemoveRange(_selectedItems);
            }
            cts.Dispose();
            _multiPlacementGenerationWait.Set();
        }
    }

    /// <summary>
    /// Turns the distribution into placed items. Each (placeholder key, transform) pair becomes a
    /// new item copied from the template with that key, shown as a placeholder. Pairs are added in
    /// chunks of 25, each chunk in its own batch update, with a cancellation check before each
    /// chunk.
    /// </summary>
    private Collection<AssetSceneItem> HandleDistributionPlacement(
        ImmutableDictionary<object, ImmutableArray<mat4>> distribution, IEnumerable<AssetSceneItem> selectedItems,
        CancellationToken cancellationToken = default)
    {
        Collection<AssetSceneItem> AddItems(IEnumerable<(object Key, mat4 Value)> chunk)
        {
            Collection<AssetSceneItem> newAssetSceneItemPlaceholders = [];
            // ToDictionary throws when two templates share a placeholder key. Each distribution
            // key must be an AssetSceneItem.PlaceholderKey belonging to one of the templates.
            var selectedPlaceholders = selectedItems.ToDictionary(item => item.PlaceholderModelKey);
            foreach (var (key, value) in chunk)
            {
                var selectedPlaceholder = selectedPlaceholders[((AssetSceneItem.PlaceholderKey)key)];
                var asset = new AssetSceneItem(selectedPlaceholder.AssetsLayer,
                        selectedPlaceholder.Source,
                        selectedPlaceholder.VariantId,
                        selectedPlaceholder.Name)
                    { DisplayMode = AssetDisplayMode.Placeholder, IsBeingPlaced = false };
                asset.SetWorldTransform(value);
                newAssetSceneItemPlaceholders.Add(asset);
            }

            return newAssetSceneItemPlaceholders;
        }

        Collection<AssetSceneItem> generatedPlaceholderModels = [];
        try
        {
            foreach (var chunk in distribution.SelectMany(kvp => kvp.Value.Select(m => (kvp.Key, m))).Chunk(_assetDistributionChunkSize))
            {
                cancellationToken.ThrowIfCancellationRequested();

                using (Scene.BeginBatchUpdate())
                {
                    var assets = AddItems(chunk);
                    generatedPlaceholderModels.AddRange(assets);
                    AssetsWriteable.AddRange(assets);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // On cancellation, the items already added are removed before rethrowing, so a partial
            // distribution is not left in the layer.
            AssetsWriteable.RemoveRange(generatedPlaceholderModels);
            throw;
        }

        return generatedPlaceholderModels;
    }

    /// <summary>
    /// Removes the pending distribution under the lock and returns to Idle. It does nothing when
    /// Idle and throws while Generating.
    /// </summary>
    public void ClearPendingAssetDistributionPlaceholders()
    {
        using var lockScope = _lock.EnterScope();
        switch (AssetDistributionState)
        {
            case AssetDistributionState.Idle:
                break;
            case AssetDistributionState.Generating:
                throw new InvalidOperationException("An asset distribution is currently being generated.");
            default:
                AssetsWriteable.RemoveRange(_pendingAssetDistribution ?? Array.Empty<AssetSceneItem>());
                _pendingAssetDistribution = null;
                AssetDistributionState = AssetDistributionState.Idle;
                break;
        }
    }

    public void ClearSelectedAssetsFromRenderer()
    {
        AssetsWriteable.RemoveRange(_selectedItems);
    }

    /// <summary>
    /// Turns each pending distribution item into a pending create with a checkpoint and its
    /// placeholder model. The items stay in the layer until ApplyChangesAsync or DiscardChanges
    /// handles them. Generating each placeholder model blocks the calling thread.
    /// </summary>
    public void ConfirmPendingAssetDistributionPlacement()
    {
        using var lockScope = _lock.EnterScope();
        if (AssetDistributionState != AssetDistributionState.PendingDistribution)
        {
            throw new InvalidOperationException("No assets to confirm.");
        }

        foreach (var item in _pendingAssetDistribution)
        {
            var placeholderModel = AssetSceneItem.GeneratePlaceholderModelAsync(item).GetAwaiter().GetResult();
            _pendingChanges[item] = new CreateOperation { Item =  item, Checkpoint = item.CreateCheckpoint(), Placeholder = placeholderModel };
        }

        // Raised whenever the dictionary is non-empty, even when it already held changes before
        // this call.
        if (PendingChanges.Count > 0)
        {
            OnPropertyChanged(nameof(HasPendingChanges));
        }

        _pendingAssetDistribution = null;

        AssetDistributionState = AssetDistributionState.Idle;
    }

    /// <summary>
    /// Switches the pending distribution items to full display on a pool thread while holding the
    /// lock. With nothing pending, onFinished runs at once. onFinished runs after any started
    /// preview, success or not. If the token is cancelled before the delegate starts, neither
    /// callback runs.
    /// </summary>
    public Task PreviewPlacementAssetsAsync(Action onStarted, Action onFinished, CancellationToken cancellationToken)
    {
        if (_pendingAssetDistribution is not { Count: > 0 } assetsToPreview)
        {
            onFinished?.Invoke();
            return Task.CompletedTask;
        }

        return Task.Run(() =>
        {
            try
            {
                using var lockScope = _lock.EnterScope();
                onStarted?.Invoke();

                try
                {
                    ActivateAssetPreview(assetsToPreview, cancellationToken);
                }
                finally
                {
                    onFinished?.Invoke();
                }
            }
            catch (Exception ex)
            {
                // A failure other than cancellation is logged and removes the previewed items from
                // the layer before it is rethrown.
                if (ex is not OperationCanceledException)
                {
                    _logger.LogException(ex);
                    AssetsWriteable.RemoveRange(assetsToPreview);
                }

                throw;
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Shows full models in chunks of 25, one batch per chunk. A cancellation leaves the chunks
    /// already switched in full display.
    /// </summary>
    private void ActivateAssetPreview(IReadOnlyCollection<AssetSceneItem> assetsToPreview,
        CancellationToken cancellationToken)
    {
        foreach (var chunk in assetsToPreview.Chunk(_assetDistributionChunkSize))
        {
            using (Scene.BeginBatchUpdate())
            {
                cancellationToken.ThrowIfCancellationRequested();

                foreach (var item in chunk)
                {
                    item.DisplayMode = AssetDisplayMode.Full;
                }
            }
        }
    }

    /// <summary>
    /// Puts the pending items back into placeholder display in the same chunks. It does not take
    /// the lock and does nothing when no distribution is pending.
    /// </summary>
    public void DeactivateAssetPreview()
    {
        if (_pendingAssetDistribution is not { } assetsToPreview)
            return;

        foreach (var chunk in assetsToPreview.Chunk(_assetDistributionChunkSize))
        {
            using (Scene.BeginBatchUpdate())
            {
                foreach (var item in chunk)
                {
                    item.DisplayMode = AssetDisplayMode.Placeholder;
                }
            }
        }
    }

    # endregion

    #region Interactive asset editing

    public AssetInteractionTool? ActiveTool
    {
        get => _activeTool;
        // The old value is captured before SetProperty stores the new one, because SwitchTool
        // needs both.
        set
        {
            var currentTool = _activeTool;
            if (SetProperty(ref _activeTool, value))
            {
                SwitchTool(currentTool, value);
            }
        }
    }

    /// <summary>
    /// Maps only the rotation, scale and translation tools to an edit kind. Every other tool, or no
    /// tool, gives null.
    /// </summary>
    protected Eltador.RendererApi.PlaceholderEditKind? PlaceholderEditKind => ActiveTool switch
    {
        AssetInteractionTool.Rotation => Eltador.RendererApi.PlaceholderEditKind.Rotation,
        AssetInteractionTool.Scale => Eltador.RendererApi.PlaceholderEditKind.Scale,
        AssetInteractionTool.Translation => Eltador.RendererApi.PlaceholderEditKind.Translation,
        _ => null,
    };

    public ReadOnlyDictionary<AssetSceneItem, IAssetOperation> PendingChanges { get; }

    public ImmutableHashSet<object> EditedAssetGroups
    {
        get => _editedAssetGroups;
        private set => SetProperty(ref _editedAssetGroups, value);
    }

    public bool HasPendingChanges => PendingChanges.Count > 0;

    public bool IsProcessingPendingChanges
    {
        get => _isProcessingPendingChanges;
        private set => SetProperty(ref _isProcessingPendingChanges, value);
    }

    /// <summary>
    /// Applies a tool change. SetProperty has already stored the new tool, so PlaceholderEditKind
    /// here already reflects the destination tool. Interaction is enabled for any non-null tool.
    /// </summary>
    private void SwitchTool(AssetInteractionTool? from, AssetInteractionTool? to)
    {
        if (from == to) return;

        Scene.IsInteractionEnabled = to is not null;
        using var outerBatchUpdate = Scene.BeginBatchUpdate();
        using var batchUpdate = Scene.BeginBatchUpdate();

        switch (to)
        {
            case AssetInteractionTool.Selection:
                SelectedAssets ??= new();
                HoveredAssets ??= new();
                break;
            // An edit tool narrows the selection to the last selected item, shows it as a
            // placeholder and makes it the edit target. It keeps or creates the selection and
            // hover sets.
            case not null when PlaceholderEditKind is { } editKind:
                if (SelectedAssets?.LastSelected is { } item)
                {
                    item.DisplayMode = AssetDisplayMode.Placeholder;
                    SelectedAssets.SelectOnly(item);
                    Scene.PlaceholderEditState = new PlaceholderEditState(editKind, item);
                }

                SelectedAssets ??= new();
                HoveredAssets ??= new();
                break;
            default:
                // Other tools drop both sets, and SetEffectCollection then refreshes the effects
                // of the items that were in them.
                SelectedAssets = null;
                HoveredAssets = null;
                break;
        }

        // Leaving single placement completes its placement event.
        if (to != AssetInteractionTool.SingleAssetPlacement)
        {
            _assetPlacementEvent?.Complete();
        }

        // When the new tool has no edit kind, the current edit target is released. It stays a
        // placeholder only if it has a pending change; otherwise it returns to full display.
        switch (PlaceholderEditKind)
        {
            case null when Scene.PlaceholderEditState?.Item is AssetSceneItem placeholder:
                Scene.PlaceholderEditState = null;
                placeholder.DisplayMode = PendingChanges.ContainsKey(placeholder)
                    ? AssetDisplayMode.Placeholder
                    : AssetDisplayMode.Full;

                break;
        }
    }

    /// <summary>
    /// Deletes items interactively as pending deletes. Interaction must be enabled, and every item
    /// must belong to the layer; this is checked before anything is removed, so an invalid item
    /// leaves the layer untouched. The items leave the layer and the selection at once.
    /// </summary>
    public void InteractiveAssetDelete(IEnumerable<AssetSceneItem> items)
    {
        if (!Scene.IsInteractionEnabled)
            throw new InvalidOperationException("Scene interaction is not enabled");

        items = items.ToArray();
        if (!items.Any())
            return;

        using var batchScope = Scene.BeginBatchUpdate();

        foreach (var item in items)
        {
            if (!Assets.Contains(item))
                throw new ArgumentException($"{item} is not part of {this}", nameof(items));
        }

        AssetsWriteable.RemoveRange(items);
        SelectedAssets?.RemoveRange(items);

        var isFirstChange = !HasPendingChanges;

        var editedGroups = new HashSet<object>();

        foreach (var item in items)
        {
            // Only the first item of each group is processed; later members of the same group get
            // no pending operation.
            if (item.Group is { } group && !editedGroups.Add(group))
                continue;

            if (ReferenceEquals(Scene.PlaceholderEditState?.Item, item))
            {
                Scene.PlaceholderEditState = null;
            }

            AssetSceneItem.Checkpoint? checkpoint = null;
            if (_pendingChanges.TryGetValue(item, out var op))
            {
                // A create that never reached the CAD only loses its pending entry. An existing
                // delete stays as it is. Any other operation on a CAD-backed item hands its
                // checkpoint to the delete, so discarding restores the state before all edits. For
                // example, moving an item and then deleting it keeps the checkpoint taken before
                // the move.
                switch (op)
                {
                    case CreateOperation { Item.CadId: null }:
                        _pendingChanges.Remove(item);
                        continue;
                    case DeleteOperation:
                        continue;
                    default:
                        if (item.CadId == null)
                            throw new InvalidOperationException("Cannot delete an asset that has not yet been created in the Cad");
                        checkpoint = op.Checkpoint;
                    break;
                }
            }

            _pendingChanges[item] = new DeleteOperation()
            {
                Checkpoint = checkpoint ?? item.CreateCheckpoint(),
                Item = item
            };
        }

        if (items.Any(item => item.Group != null))
        {
            UpdateEditedGroups();
        }

        if (isFirstChange)
        {
            OnPropertyChanged(nameof(HasPendingChanges));
        }
    }

    /// <summary>
    /// Switches an item to another variant as a pending create. Nothing happens when the variant is
    /// unchanged or the item is edited elsewhere. Tags of the new variant are loaded first, so
    /// GetTagIds can answer for it later.
    /// </summary>
    public async Task InteractiveAssetVariantSwitchAsync(AssetSceneItem item, Guid variantId,
        CancellationToken cancellationToken = default)
    {
        if (!Assets.Contains(item))
            throw new ArgumentException($"{item} is not part of {this}", nameof(item));

        if (item.VariantId == variantId || item.IsEditedElsewhere)
            return;

        var isFirstChange = !HasPendingChanges;

        await LoadUncachedAssetTagsAsync(new[] { variantId }, cancellationToken);
        // The placeholder model is generated before VariantId changes, so it comes from the
        // variant shown before the switch.
        var placeholder = await AssetSceneItem.GeneratePlaceholderModelAsync(item, cancellationToken);
        // A first edit records a new checkpoint. An existing create is kept unchanged. A transform
        // becomes a create that keeps the transform's checkpoint. A pending delete throws.
        _pendingChanges.AddOrUpdate(item, key => new CreateOperation
        {
            Item = key,
            Checkpoint = key.CreateCheckpoint(),
            Placeholder = placeholder
        },
        (key, currentOp) => currentOp switch
        {
            CreateOperation op => op,
            TransformOperation op => new CreateOperation()
            {
                Item = key,
                Checkpoint = op.Checkpoint,
                Placeholder = placeholder
            },
            _ => throw new InvalidOperationException($"Unsupported pending operation {currentOp}.")
        });

        item.VariantId = variantId;
        item.DisplayMode = AssetDisplayMode.Full;

        UpdateEditedGroups();

        if (isFirstChange)
        {
            OnPropertyChanged(nameof(HasPendingChanges));
        }
    }

    /// <summary>
    /// Transform changes that are nearly equal to the current transform are ignored, and so are
    /// changes to items edited elsewhere.
    /// </summary>
    public void InteractiveAssetTransform(AssetSceneItem item, mat4 worldTransform, EditSource editSource = EditSource.ViewModel)
    {
        if (!Assets.Contains(item))
            throw new ArgumentException($"{item} is not part of {this}", nameof(item));

        if (SceneItem.TransformsNearlyEqual(item.WorldTransform, worldTransform) || item.IsEditedElsewhere)
            return;

        InteractiveAssetTransformInternal(item, item.Customizations, worldTransform, editSource);
    }

    /// <summary>
    /// Changes customizations as a transform edit that keeps the current world transform, then
    /// shows the item in full display.
    /// </summary>
    public void InteractiveAssetCustomize(AssetSceneItem item, PlacedAssetCustomizations customizations)
    {
        if (!Assets.Contains(item))
            throw new ArgumentException($"{item} is not part of {this}", nameof(item));

        if (item.Customizations == customizations || item.IsEditedElsewhere)
            return;

        using var batchUpdate = Scene.BeginBatchUpdate();
        InteractiveAssetTransformInternal(item, customizations, item.WorldTransform, EditSource.ViewModel);
        item.DisplayMode = AssetDisplayMode.Full;
    }

    /// <summary>
    /// Records or updates a pending transform. GetOrAdd takes the checkpoint only on the first
    /// edit, so later edits compare against the original state.
    /// </summary>
    private void InteractiveAssetTransformInternal(AssetSceneItem item,
        PlacedAssetCustomizations customizations,
        mat4 worldTransform,
        EditSource editSource)
    {
        var isFirstChange = !HasPendingChanges;
        using var batchUpdate = Scene.BeginBatchUpdate();
        var op = _pendingChanges.GetOrAdd(item, key => new TransformOperation { Item = key, Checkpoint = key.CreateCheckpoint() });

        item.Customizations = customizations;
        // An edit coming from the renderer has already moved the item there, so the transform is
        // not set again.
        if (editSource != EditSource.Renderer)
        {
            item.SetWorldTransform(worldTransform);
        }

        // If the item is back to its original state, remove it from the pending changes
        if (op.Item.Customizations == op.Checkpoint.Customizations && SceneItem.TransformsNearlyEqual(worldTransform, op.Checkpoint.GetWorldTransform(op.Item.Parent)))
        {
            _pendingChanges.Remove(item);
            // The notification is raised only when this removal emptied the dictionary. For
            // example, moving A and moving it back, with A the only pending change, notifies that
            // HasPendingChanges turned false.
            isFirstChange = _pendingChanges.Count == 0;
            item.DisplayMode = AssetDisplayMode.Full;
        }

        if (item.Group != null)
        {
            UpdateEditedGroups();
        }

        if (isFirstChange)
        {
            OnPropertyChanged(nameof(HasPendingChanges));
        }
    }

    /// <summary>
    /// Throws unless a live transformation event is still active; otherwise it asks those event
    /// args to cancel.
    /// </summary>
    public void CancelPlaceholderTransform()
    {
        if (_placeholderTransformEvent.Target is not PlaceholderTransformationEventArgs { IsActive: true } args)
        {
            throw new InvalidOperationException("No placeholder transform active.");
        }

        args.Cancel();
    }

    /// <summary>
    /// Starts single-asset placement. The tool must be active. Tags are loaded first for remote
    /// assets. The first generated item supplies the placeholder key for the scene's creation
    /// event, and the returned observer completes that event when disposed.
    /// </summary>
    public async Task<IDisposable> BeginSingleAssetPlacementAsync(
        AssetModelKey assetModelKey,
        Func<AssetSceneItem> itemFactory,
        CancellationToken cancellationToken = default)
    {
        // Lazily yields a new placeholder item, already added to the layer, each time the observer
        // advances. Generation continues while the placement event is active, or while it has not
        // been set yet.
        IEnumerator<AssetSceneItem> CreatePlacementItems()
        {
            do
            {
                var item = itemFactory();
                item.IsBeingPlaced = true;
                item.DisplayMode = AssetDisplayMode.Placeholder;
                AssetsWriteable.Add(item);
                yield return item;
            } while (_assetPlacementEvent?.IsActive ?? true);
        }

        if (ActiveTool != AssetInteractionTool.SingleAssetPlacement)
        {
            throw new InvalidOperationException("Single asset placement tool is not active");
        }

        if (assetModelKey.Source == AssetSourceType.Remote)
        {
            await LoadUncachedAssetTagsAsync(new[] { assetModelKey.VariantId }, cancellationToken);
        }

        using var updateScope = Scene.BeginBatchUpdate();

        var generator = CreatePlacementItems();
        generator.MoveNext();
        _assetPlacementEvent = await Scene.BeginPlaceholderCreationAsync(
            content: generator.Current.PlaceholderModelKey,
            cancellationToken: cancellationToken);
        return new AssetPlacementObserver(this, generator, _assetPlacementEvent);
    }

    /// <summary>
    /// Turns each transform confirmed by the scene into a pending create. It advances the generator
    /// first, so a fresh placeholder follows the pointer before the current item is finalized.
    /// </summary>
    private class AssetPlacementObserver : Disposable, IObserver<mat4>
    {
        private readonly AssetsLayer _assetsLayer;
        private readonly IEnumerator<AssetSceneItem> _assetItems;
        private readonly PlaceholderCreationEventArgs _eventArgs;

        public AssetPlacementObserver(
            AssetsLayer assetsLayer,
            IEnumerator<AssetSceneItem> assetItems,
            PlaceholderCreationEventArgs eventArgs)
        {
            _assetsLayer = assetsLayer;
            _assetItems = assetItems;
            _eventArgs = eventArgs;
            _eventArgs.Subscribe(this);
        }

        public void OnNext(mat4 value)
        {
            var item = _assetItems.Current;
            // The generator ends once the placement event is inactive; a confirmation that arrives
            // then throws.
            if (!_assetItems.MoveNext())
            {
                throw new SceneModelException("Could not generate a new asset for placement");
            }
            item.SetWorldTransform(value);
            item.IsBeingPlaced = false;

            _assetsLayer._pendingChanges[item] = new CreateOperation
            {
                Item = item,
                Checkpoint = item.CreateCheckpoint(),
                Placeholder = _eventArgs.PlaceholderModel
            };

            // AssetPlaced is static, so one handler sees placements from every layer; the observer
            // is passed as the sender.
            AssetPlaced?.Invoke(this, new AssetPlacementUserAction(item.VariantId, nameof(AssetInteractionTool.SingleAssetPlacement), item.Source));

            // A count of one means this placement was the first pending change, so
            // HasPendingChanges just turned true.
            if (_assetsLayer.PendingChanges.Count == 1)
            {
                _assetsLayer.OnPropertyChanged(nameof(HasPendingChanges));
            }
        }

        public void OnError(Exception error)
        {
            OnFinished();
        }

        public void OnCompleted()
        {
            OnFinished();
        }

        /// <summary>
        /// The current item is the placeholder that was never placed, so it is removed from the
        /// layer before the generator is disposed and the layer forgets the event.
        /// </summary>
        private void OnFinished()
        {
            _assetsLayer.AssetsWriteable.Remove(_assetItems.Current);
            _assetItems.Dispose();
            _assetsLayer._assetPlacementEvent = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (_eventArgs.IsActive)
            {
                _eventArgs.Complete();
            }
        }
    }

    public static event EventHandler<AssetPlacementUserAction> AssetPlaced;

    /// <summary>
    /// Sends all pending operations to the asset modificator as one batch. It returns an empty list
    /// when nothing is pending or another apply or discard is running. Results are matched to
    /// operations by index. If the call itself throws, the pending changes stay as they are and the
    /// flag is reset.
    /// </summary>
    public async Task<IList<(IAssetOperation FailedOp, Exception Error)>> ApplyChangesAsync(IProgress<int> progress)
    {
        if (!HasPendingChanges || IsProcessingPendingChanges)
            return [];

        try
        {
            IsProcessingPendingChanges = true;
            using var batchScope = Scene.BeginBatchUpdate();

            var operations = PendingChanges.Values.ToArray();
            var results = await _assetModificator.ExecuteAssetOperationsAsync(
                Scene.Document,
                progress,
                operations);

            var errors = new List<(IAssetOperation FailedOp, Exception Error)>();
            for (var i = 0; i < results.Count; i++)
            {
                var result = results[i];
                var op = operations[i];
                if (result.WasSuccessful)
                {
                    if (ReferenceEquals(Scene.PlaceholderEditState?.Item, op.Item))
                    {
                        Scene.PlaceholderEditState = null;
                    }

                    // Successful creates leave the layer. Transforms and deletes only lose their
                    // pending entry.
                    if (op is CreateOperation)
                    {
                        AssetsWriteable.Remove(op.Item);
                    }

                    _pendingChanges.Remove(op.Item);
                }
                else
                {
                    errors.Add((op, result.Error));
                }
            }

            UpdateEditedGroups();

            // Only items whose operation failed stay selected. An edit target with no pending
            // change left is released to full display.
            if (SelectedAssets != null)
            {
                SelectedAssets.RemoveRange(SelectedAssets.Except(errors.Select(t => t.FailedOp.Item))
                    .ToArray());
                if (Scene.PlaceholderEditState?.Item is AssetSceneItem selected && !PendingChanges.ContainsKey(selected))
                {
                    Scene.PlaceholderEditState = null;
                    SelectedAssets.Remove(selected);
                    selected.DisplayMode = AssetDisplayMode.Full;
                }
            }

            OnPropertyChanged(nameof(HasPendingChanges));

            return errors.ToList();
        }
        finally
        {
            IsProcessingPendingChanges = false;
        }
    }

    /// <summary>
    /// Rolls back every pending change. Creates that never reached the CAD are removed, deleted
    /// items are re-added, and CAD-backed creates, transforms and deletes return to their
    /// checkpoints with full display forced. Nothing happens while nothing is pending or an apply
    /// is running.
    /// </summary>
    public void DiscardChanges()
    {
        if (!HasPendingChanges || IsProcessingPendingChanges)
            return;

        try
        {
            IsProcessingPendingChanges = true;
            using var batchScope = Scene.BeginBatchUpdate();

            var creates = PendingChanges.Values.OfType<CreateOperation>().ToLookup(op => op.Item.CadId.HasValue);
            AssetsWriteable.RemoveRange(creates[false].Select(op => op.Item));
            AssetsWriteable.AddRange(PendingChanges.Values.OfType<DeleteOperation>().Select(op => op.Item));
            foreach (var op in creates[true].Cast<IAssetOperation>()
                         .Concat(PendingChanges.Values.OfType<TransformOperation>())
                         .Concat(PendingChanges.Values.OfType<DeleteOperation>()))
            {
                var item = op.Item;
                var checkpoint = op.Checkpoint;
                checkpoint = checkpoint with { DisplayMode = AssetDisplayMode.Full };
                item.RestoreCheckpoint(checkpoint);
            }

            _pendingChanges.Clear();
            UpdateEditedGroups();

            if (Scene.PlaceholderEditState?.Item is AssetSceneItem selected)
            {
                Scene.PlaceholderEditState = null;
                SelectedAssets?.Remove(selected);
                selected.DisplayMode = AssetDisplayMode.Full;
            }

            OnPropertyChanged(nameof(HasPendingChanges));
        }
        finally
        {
            IsProcessingPendingChanges = false;
        }
    }

    /// <summary>
    /// Recomputes the groups that have pending changes. Items in groups that gained or lost edits
    /// are notified through the symmetric difference. For example, going from {G1} to {G2} notifies
    /// the members of both G1 and G2. Boxing a nullable group yields its underlying value, so the
    /// set lookups compare group values.
    /// </summary>
    private void UpdateEditedGroups()
    {
        var oldGroups = EditedAssetGroups;
        EditedAssetGroups = PendingChanges.Keys
            .Select(item => item.Group)
            .Where(g => g.HasValue)
            .Cast<object>()
            .ToImmutableHashSet();

        var changedGroups = oldGroups.SymmetricExcept(EditedAssetGroups);
        if (!changedGroups.IsEmpty)
        {
            using var batchUpdate = Scene.BeginBatchUpdate();
            foreach (var item in Assets.Cast<AssetSceneItem>()
                         .Where(i => i.Group.HasValue && changedGroups.Contains(i.Group)))
            {
                item.OnIsEditedElsewhereChanged();
            }
        }
    }

    public enum EditSource
    {
        ViewModel,
        Renderer
    }

    #endregion

    /// <summary>
    /// Collects the latest drag-selection result and applies it when the drag completes. Read-only
    /// items are excluded. With Ctrl held the items are added; otherwise they replace the
    /// selection. An error clears the selection.
    /// </summary>
    private class DragSelectObserver : IObserver<IReadOnlyCollection<InteractiveSceneItem>>
    {
        private readonly AssetsLayerSelection _selection;
        private readonly IEltadorKeyboard _keyboard;
        private IReadOnlyCollection<InteractiveSceneItem> _selectedItems;
        
        public DragSelectObserver(AssetsLayerSelection selection,
            IEltadorKeyboard keyboard)
        {
            _selection = selection;
            _keyboard = keyboard;
        }

        public void OnError(Exception error)
        {
            _selection.Clear();
        }

        public void OnNext(IReadOnlyCollection<InteractiveSceneItem> value)
        {
            _selectedItems = value;
        }

        public void OnCompleted()
        {
            AssetSceneItem[] items = _selectedItems?
                .OfType<AssetSceneItem>()
                .Where(item => !item.IsReadOnly)
                .ToArray() ?? [];
            if (_keyboard.IsCtrlPressed)
            {
                _selection.AddRange(items);
                return;
            }

            _selection.SelectOnly(items);
        }
    }
    
    /// <summary>
    /// Material cache key. Record equality compares CustomizationData with its own Equals, so only
    /// customizations that compare equal share one cached material.
    /// </summary>
    private record AssetMaterialKey(
        Guid AssetId,
        AssetSourceType Source,
        string MaterialName,
        object CustomizationData);
}
