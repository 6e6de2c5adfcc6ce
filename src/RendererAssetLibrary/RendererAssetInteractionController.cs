/*
 * Drives asset editing in the renderer's asset library mode. It switches between the select,
 * single-placement, multi-placement and move/rotate/replace tools, records each user edit as an
 * IAssetOperation in an observable pending-changes list, and mirrors those operations as renderer
 * placeholders. Renderer callbacks (placeholder placed, drag-area selection, placeholder
 * transformation status) come in through the interaction and placeholder APIs, and some are
 * forwarded to the UI dispatcher. Before existing geometry is edited, the world tree is saved in
 * _originalWorldState, so DiscardChanges can restore it and ApplyChangesAsync can reset to it
 * before the asset modificator commits the operations. A shared lock serialises generating,
 * confirming and previewing a multi-asset distribution.
 */
using Eltador.ViewModels.Assets;
using Eltador.ViewModels.Assets.Customization;
using Eltador.Cad.Assets;
using Eltador.Cad.Documents;
using Eltador.Cad.ExportedWorld;
using Eltador.ExtensionMethods;
using Eltador.Renderer;
using Eltador.RendererApi;
using Eltador.ViewModels.Renderer;
using Eltador.ViewModels.ClickTracking;
using Eltador.WebServices.Extensions;
using Eltador.WorldExport;
using Eltador.WorldTransfer;
using GlmSharp;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Runtime.InteropServices;

namespace Eltador.ViewModels.RendererAssetLibrary
{
    /// <summary>
    /// Contains all code paths that the customer can use to influence what happens in the ASSET_LIBRARY mode of the renderer.
    /// Note that "AssetLibrary" has a second meaning. This is both describes the source for AssetDefinition objects, as well as a mode in the renderer for a place 
    /// for assets to be placed and modified in detail.
    /// </summary>
    public partial class RendererAssetInteractionController : ObservableObject, IRendererAssetInteractionController
    {
        #region Private fields
        
        // Eltador State
        private readonly IEltadorInstance                      _instance;
        /// <summary>
        /// Holds placeholder models, placeholder instances and sent asset instances, keyed by
        /// AssetModelKey or RendererInstanceId. Almost every renderer-side edit in this class goes
        /// through it and is followed by a RendererAssetInteractionHelper.UpdateWorld call.
        /// </summary>
        private readonly IRendererAssetWorldState              _rendererAssetWorldState;
        private readonly IDispatcher                           _dispatcher;
        private readonly IRendererWorldUpdater                 _rendererWorldUpdater;
        private readonly IModifiableWorldTree                  _world;
        private readonly IModifiableMaterialsCollection        _materials;
        private readonly IAssetMouseState                      _assetMouseState;
        private readonly AssetLibraryModeController            _assetLibraryModeController;
        private readonly AssetPreviewController                _assetPreviewController;
        private readonly IAssetModificator                     _assetModificator;
        private readonly IRendererActiveDocumentObserver       _rendererActiveDocumentObserver;
        private readonly ILiveUpdatesState                     _liveUpdatesState;
        private readonly EltadorViewIdManager                  _eltadorViewIdManager;
        private readonly IAssetPlacementDefinitionProvider     _assetPlacementDefinitionProvider;
        private readonly ILogger                               _logger;
        
        // Callback Handlers
        private System.IDisposable?  _placeholderPlacedCallbackSubscriptionContext;
        private System.IDisposable?  _updateDragAreaSelectionCallbackGeometrySubscriptionContext;
        private System.IDisposable?  _updateDragAreaSelectionCallbackPlaceholderSubscriptionContext;

        // Transformations
        private readonly ObservableCollection<IAssetOperation> _pendingChanges;
        /// <summary>
        /// Non-null while a PendingChangesScope is alive. OnPendingChangesChanged ignores
        /// individual collection events during that time, and the scope's Dispose sends one Reset
        /// instead.
        /// </summary>
        private           System.IDisposable?                  _pendingChangesScope;

        // place single asset
        private (PlaceholderModel PlaceholderModel, AssetPlacementDefinition? Definition) _currentPlacementData;

        // Delete, Customise, Replace
        private ExportedModelInstance?                        _originalWorldState;
        /// <summary>
        /// World tree just before the current transformation placeholder was created.
        /// ClearTransformationPlaceholder sends it back to the renderer if the transformation never
        /// reached the pending list. AddOrUpdateTransformation nulls it once the transformation is
        /// recorded, so that recorded change is not rolled back.
        /// </summary>
        private ExportedModelInstance?                        _preTransformationWorldState;
        /// <summary>
        /// True while the input fields are being refreshed from renderer values. Any
        /// UpdateSelectedAssetTransformation call made by InputFieldsUpdated handlers in that
        /// window returns at once, so the renderer's own values are not written back to it.
        /// </summary>
        private bool                                          _updatingTransformationFromRenderer;
        /// <summary>
        /// Debounces finished drag-area selections. Both entity types feed _lastSelections, and
        /// UpdateDragAreaSelection applies the selections once the debouncer fires, using the value
        /// 200 passed at construction.
        /// </summary>
        private readonly Debouncer                            _multiSelectionDebouncer;
        /// <summary>
        /// Latest finished drag-area selection for each entity type. A new Finished event for the
        /// same type overwrites the entry, and UpdateDragAreaSelection empties the dictionary after
        /// applying it.
        /// </summary>
        private readonly Dictionary<SceneEntityType, ModelEntityId[]> _lastSelections = new Dictionary<SceneEntityType, ModelEntityId[]>(capacity: 2);
        /// <summary>
        /// Source of placeholder instance ids handed out by GetPlaceholderInstanceId. It is reset
        /// together with all other placeholder data in ResetAllPlaceholderData.
        /// </summary>
        private readonly IdManager                            _placeholderInstanceIds = new IdManager();
        /// <summary>
        /// Keyed by the current renderer id of a replacement PlacedAsset. The value pairs the
        /// DeleteOperation of the first replaced asset with the PlacedAsset standing in for it. The
        /// key must follow every change of that PlacedAsset's renderer id: CustomizeAssets,
        /// CreateTransformationPlaceholder and ClearTransformationPlaceholder each re-key the entry
        /// for that reason.
        /// </summary>
        private readonly Dictionary<RendererInstanceId, (DeleteOperation, PlacedAsset)> _currentVariantSwitches = new();
        /// <summary>
        /// Set for the whole of ApplyChangesAsync. ApplyCadChanges returns at once while it is
        /// true, so CAD updates arriving during the commit do not alter the operations being
        /// executed.
        /// </summary>
        private bool                                          _applyingChanges;
        /// <summary>
        /// Deferred ApplyCadChanges call captured while live updates are off. Only the most recent
        /// geometry is kept because each call overwrites the delegate. It runs when
        /// LiveUpdatesEnabled turns true and is dropped by ApplyChangesAsync and DiscardChanges.
        /// </summary>
        private Action?                                       _pendingDiffUpdate;

        // Distribute Asset Sets
        private IReadOnlyCollection<PlacedAsset>?             _pendingAssetDistribution;
        private AssetDistributionState                        _assetDistributionState;
        private MultiAssetPlacementAreaSelectionMethod        _areaSelectionMethod;
        /// <summary>
        /// Guards _assetDistributionState and _pendingAssetDistribution. It also means a
        /// distribution generation, a preview activation and a confirmation never run at the same
        /// time.
        /// </summary>
        private readonly object                               _lock = new object();

        // State
        private AssetInteractionTool _activeTool;
        private bool                 _isCustomizing;
        private bool                 _isInDragAreaSelectionMode;
        #endregion

        #region Constructors
        /// <summary>
        /// Wires up renderer and UI events. The pending-changes and selection handlers must be
        /// attached here because later state changes rely on them to raise HasPendingChanges and to
        /// end transformations.
        /// </summary>
        public RendererAssetInteractionController(IEltadorInstance instance,
                                                  IRendererAssetWorldState rendererAssetWorldState,
                                                  IDispatcher eltadorUiDispatcher,
                                                  IRendererWorldUpdater rendererWorldUpdater,
                                                  IModifiableWorldTree world,
                                                  IModifiableMaterialsCollection materials,
                                                  IAssetMouseState assetMouseState,
                                                  AssetLibraryModeController assetLibraryModeController,
                                                  AssetPreviewController assetPreviewController,
                                                  IAssetModificator assetModificator,
                                                  IRendererActiveDocumentObserver rendererActiveDocumentObserver,
                                                  ILiveUpdatesState liveUpdatesState,
                                                  EltadorViewIdManager eltadorViewIdManager,
                                                  IAssetPlacementDefinitionProvider assetPlacementDefinitionProvider,
                                                  ILogger logger)
        {
            _instance                          = instance;
            _rendererAssetWorldState           = rendererAssetWorldState;
            _dispatcher                        = eltadorUiDispatcher;
            _rendererWorldUpdater              = rendererWorldUpdater;
            _world                             = world;
            _materials                         = materials;
            _assetMouseState                   = assetMouseState;
            _assetLibraryModeController        = assetLibraryModeController;
            _assetPreviewController            = assetPreviewController;
            _assetModificator                  = assetModificator;
            _rendererActiveDocumentObserver    = rendererActiveDocumentObserver;
            _liveUpdatesState                  = liveUpdatesState;
            _eltadorViewIdManager              = eltadorViewIdManager;
            _assetPlacementDefinitionProvider  = assetPlacementDefinitionProvider;
            _logger                            = logger;
            // UpdateDragAreaSelection runs once the burst of drag-selection events has settled,
            // not once per event.
            _multiSelectionDebouncer           = new Debouncer(UpdateDragAreaSelection, 200);
            // Writes go through a collection bound to the UI dispatcher. PendingChanges exposes a
            // read-only wrapper over the same instance, so callers see every change made here.
            _pendingChanges                    = new Eltador.Collections.ThreadSafeWriteAccessObservableCollection<IAssetOperation>(_dispatcher);
            PendingChanges                     = new Eltador.Collections.ReadOnlyObservableCollection<IAssetOperation>(_pendingChanges);
            _pendingChanges.CollectionChanged += OnPendingChangesChanged; 

            // Selection changes can cancel an active transformation when its target is removed or
            // the whole selection is cleared.
            _assetMouseState.SelectedEntities.CollectionChanged += OnSelectedEntitiesChanged;
            _assetLibraryModeController.PlaceholderTransformed  += OnPlaceholderTransformationChanged; 

            _assetPlacementDefinitionProvider.AssetDefinitionLateLoaded += AssetPlacementDefinitionProvider_AssetDefinitionLateLoaded;
            
            // Registered as a weak handler with this instance as target, so the subscription alone
            // does not keep the controller alive.
            _instance.AddStoppedWeakEventHandler(OnEltadorStopped, this);

            // When live updates are switched back on, the deferred ApplyCadChanges call (if any)
            // replays the CAD changes collected while they were off.
            _liveUpdatesState.PropertyChanged += (sender, args) =>
            {
                if (_liveUpdatesState.LiveUpdatesEnabled)
                    // Update from changes aggregated since live updates were disabled
                    _pendingDiffUpdate?.Invoke();
            };
        }
        
        /// <summary>
        /// Instance ids are unique among placeholder instances until ResetAllPlaceholderData resets
        /// the manager.
        /// </summary>
        public uint GetPlaceholderInstanceId() => (uint)_placeholderInstanceIds.GetId();

        #endregion

        #region Transformations

        /// <summary>
        /// Read-only view of _pendingChanges that the UI binds to.
        /// </summary>
        public Eltador.Collections.IReadOnlyObservableCollection<IAssetOperation> PendingChanges { get; }

        /// <summary>
        /// Fired when the user has begun placing one or more assets, but the placed asset has yet to be generated within the renderer.
        /// </summary>
        public event EventHandler<AssetPlacementUserAction>? AssetPlaced;

        /// <summary>
        /// Computed on every read. Change notifications for it are raised by hand in
        /// OnPendingChangesChanged, not by this property.
        /// </summary>
        public bool HasPendingChanges => PendingChanges.Any();

        /// <returns>True if an asset is currently being placed with <see cref="AssetInteractionTool.PlaceSingleAsset"/>.</returns>
        public bool IsPlacingSingleAsset => _currentPlacementData is { PlaceholderModel: not null } or { Definition: not null };

        /// <summary>
        /// The currently active <see cref="AssetInteractionTool"/>.
        /// </summary>
        public AssetInteractionTool ActiveTool
        {
            // Only SwitchTool and EnterAssetInteractionMode change the tool, through the private
            // setter.
            get => _activeTool;
            private set => SetProperty(ref _activeTool, value);
        }
        /// <summary>
        /// True while asset customizations are being applied.
        /// </summary>
        public bool IsCustomizing
        {
            get => _isCustomizing;
            private set => SetProperty(ref _isCustomizing, value);
        }

        /// <summary>
        /// Drag-area selection is only possible with the Select tool. For any other tool a
        /// requested true becomes false.
        /// </summary>
        public bool IsInDragAreaSelectionMode
        {
            get => _isInDragAreaSelectionMode;
            set
            {
                // Forces the value to false unless the Select tool is active. For example, setting
                // true while Move is active behaves like setting false.
                value = value && ActiveTool == AssetInteractionTool.Select;
                if (_isInDragAreaSelectionMode == value)
                    return;

                using IEltadorApiScope apiScope = _instance.BeginApiScope();
                // The stored flag changes only when the interaction API is available, so the field
                // and the renderer's mode stay in step.
                if (apiScope.TryGetInteractionApi(out IEltadorInteractionApi? interactionApi))
                {
                    if (value)
                        interactionApi.EnterDragAreaSelectionMode();
                    else
                        interactionApi.LeaveDragAreaSelectionMode();

                    _isInDragAreaSelectionMode = value;
                    // Visual effects depend on the drag mode, so they are reapplied after every
                    // switch.
                    _assetMouseState.ReapplyVisualEffects();
                }
            }
        }

        public ICadDocument TargetDocument => _rendererActiveDocumentObserver.Source;

        /// <summary>
        /// Raised after the translation, rotation and scale properties have been refreshed from a
        /// renderer matrix or reset to defaults.
        /// </summary>
        public event EventHandler<EventArgs>? InputFieldsUpdated;

        #endregion

        #region Implementation of IRendererAssetInteractionController
        
        /// <summary>
        /// Places an asset into the world at <paramref name="placeholderTransformation"/>. Placed asset will have an ID that is not used by the renderer world.
        /// </summary>
        public RendererInstanceId PlaceAsset(AssetPlacementDefinition definition, PlaceholderTransformation placeholderTransformation)
        {
            using IEltadorApiScope apiScope = _instance.BeginApiScope();
            // Returns the default RendererInstanceId when the placeholder API is unavailable. The
            // same value comes back if the inner PlaceAsset fails to add the instance.
            if (!apiScope.TryGetPlaceholderApi(out IEltadorPlaceholderApi? placeholderApi))
                return default;

            // One placeholder model is shared by every asset with the same variant id and source.
            // It is created in the renderer the first time it is needed.
            PlaceholderModel placeholder = GetOrCreatePlaceholderModel(definition, placeholderApi);
            
            // Adds the instance, records the PlacedAsset and raises AssetPlaced on the dispatcher
            // thread, waiting for the result. The new instance id is returned to the caller.
            return _dispatcher.Invoke(() => PlaceAsset(placeholder, definition, placeholderTransformation));
        }

        /// <summary>
        /// Called while the renderer moves a placeholder, so the numeric input fields follow the
        /// drag live.
        /// </summary>
        private void OnPlaceholderTransformationChanged(object? sender, PlaceholderTransformedEventArgs e)
        {
            UpdateInputFields(e.TransformationMatrix.ToDoubleMat4());
        }
        
        /// <summary>
        /// Raises HasPendingChanges only when the list may have switched between empty and
        /// non-empty. When the list becomes empty, it also drops the world snapshots and variant
        /// switches, because nothing is left to restore.
        /// </summary>
        private void OnPendingChangesChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Inside a PendingChangesScope, batch edits produce no notifications here. The scope's
            // Dispose replays a single Reset afterwards.
            if (_pendingChangesScope is not null)
                return;

            switch (e.Action)
            {
                // An Add whose new items make up the whole list means the list was empty before.
                // For example, adding one operation to an empty list gives NewItems.Count 1 and
                // Count 1. Reset covers Clear and the scope replay.
                case NotifyCollectionChangedAction.Add
                    when e.NewItems.Count == _pendingChanges.Count:
                case NotifyCollectionChangedAction.Reset:
                    RaisePropertyChanged(nameof(HasPendingChanges));
                    break;
            }

            // From here on, only a list that is now empty is handled: its notification fires and
            // its edit state is cleared.
            if (_pendingChanges.Count != 0)
                return;
            
            RaisePropertyChanged(nameof(HasPendingChanges));
            
            _originalWorldState           = null;
            _preTransformationWorldState  = null;
            _currentVariantSwitches.Clear();
        }

        /// <summary>
        /// Keeps the transformation and the numeric fields in step with what the user has selected.
        /// </summary>
        private void OnSelectedEntitiesChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // If the target of transformation was deleted, act as if the operation has been cancelled.
            if (e.Action is NotifyCollectionChangedAction.Remove && _transformationBaseOperation != null && e.OldItems.Contains(_transformationBaseOperation.RendererInstanceId) // Item removed
                || e.Action is NotifyCollectionChangedAction.Reset && _transformationBaseOperation != null && !_isActivatingTransformationTool)                                   // Items cleared
            {
                OnTransformedEntityDeselected();
            }
            
            // Only the first added entity is read. The fields are updated only when that entity is
            // a placeholder with a known transform.
            if (e.Action is NotifyCollectionChangedAction.Add && 
                _rendererAssetWorldState.TryGetPlaceholderTransform((RendererInstanceId)e.NewItems[0], out dmat4 transformation))
            {
                // If an item was selected ensure that input fields are updated accordingly
                UpdateInputFields(transformation);
            }
        }
        
        /// <summary>
        /// Retrieves a pending asset operation by its renderer instance Id. 
        /// </summary>
        public IAssetOperation? GetPendingOperation(RendererInstanceId instanceId)
        {
            // For geometry ids, the renderer id is turned into the export instance id of its
            // entity path. Entity-path operations are identified by that id.
            ExportId? exportId = null;
            if (_rendererWorldUpdater.RendererIdPathLookup.TryGetValue(instanceId, out EntityPath? path))
                exportId = path.InstanceId;
            
            // The transformation base operation is checked first, because it can exist before
            // AddOrUpdateTransformation has added it to the pending list.
            if (_transformationBaseOperation?.RendererInstanceId == instanceId)
                return _transformationBaseOperation;
            
            // An operation implementing ISpatialOperation is matched only by renderer id, even if
            // it also carries an entity path. Other entity-path operations are matched by export
            // instance id, and only when one was found.
            return PendingChanges.FirstOrDefault(op =>
                op is ISpatialOperation sop ? sop.RendererInstanceId == instanceId
                : op is IEntityPathOperation epo && exportId.HasValue ? epo.EntityPath.InstanceId == exportId
                : false);
        }

        /// <summary>
        /// Sets _updatingTransformationFromRenderer around the refresh and InputFieldsUpdated. The
        /// finally block clears the flag even when a handler throws.
        /// </summary>
        private void UpdateInputFields(dmat4 transformation)
        {
            _updatingTransformationFromRenderer = true;
            
            try
            {
                UpdateTransformation(transformation);
                InputFieldsUpdated?.Invoke(this, EventArgs.Empty);
            }
            finally
            {
                _updatingTransformationFromRenderer = false;
            } 
        }

        /// <summary>
        /// Handler for when the Eltador instance is shut down.
        /// Clear all data from the controller and the renderer.
        /// </summary>
        private void OnEltadorStopped(object? sender, EventArgs e)
        {
            // The state reset runs first, while the callback subscriptions still exist. The
            // subscriptions are then disposed and nulled so that EnterAssetInteractionMode
            // registers fresh ones on the next run.
            ResetState();

            _placeholderPlacedCallbackSubscriptionContext?.Dispose();
            _placeholderPlacedCallbackSubscriptionContext = null;
            _updateDragAreaSelectionCallbackGeometrySubscriptionContext?.Dispose();
            _updateDragAreaSelectionCallbackGeometrySubscriptionContext = null;
            _updateDragAreaSelectionCallbackPlaceholderSubscriptionContext?.Dispose();
            _updateDragAreaSelectionCallbackPlaceholderSubscriptionContext = null;
            // Set directly rather than through RotationSnapping, whose setter would call the
            // placeholder API.
            _rotationSnapping = false;
        }

        /// <summary>
        /// Resets the stored data and resets the tool to <see cref="AssetInteractionTool.Select"/>.
        /// This is called when a project is deactivated, or when a new one is loaded, so that we don't still have a tool active for a previous project.
        /// </summary>
        public void ResetState()
        {
            // The tool is reset first so that the active tool's teardown (leaving a placement or
            // edit mode) happens before its placeholders are removed. Clearing the pending list
            // afterwards also clears the snapshots and variant switches through
            // OnPendingChangesChanged.
            ResetToSelectionTool();
            ResetAllPlaceholderData();
            _pendingChanges.Clear();
            
            using IEltadorApiScope apiScope = _instance.BeginApiScope();
            // Walk navigation was disabled by EnterAssetInteractionMode and is turned back on
            // here.
            RendererNavigationController.SetNavigationMethodAvailability(apiScope, RendererNavigationMethod.Walk, true);
        }

        /// <summary>
        /// Removes every placeholder from the renderer and forgets every local placeholder model
        /// and id.
        /// </summary>
        private void ResetAllPlaceholderData()
        {
            // Renderer calls are made only while the instance runs. The local id managers and
            // placeholder models are reset in either case.
            if (_instance.IsRunning)
            {
                using (IEltadorApiScope apiScope = _instance.BeginApiScope())
                {
                    if (apiScope.TryGetPlaceholderApi(out IEltadorPlaceholderApi? placeholderApi))
                        placeholderApi.RemoveAllPlaceholders();

                    RendererAssetInteractionHelper.UpdateWorld(_instance);
                }
            }
            
            _placeholderInstanceIds.Reset();
            
            _eltadorViewIdManager.PlaceholderIds.Reset();
            _rendererAssetWorldState.ClearAllPlaceholderModels();    
        }

        /// <summary>
        /// Registers the renderer callbacks that this controller reacts to, then starts with the
        /// Select tool.
        /// </summary>
        public void EnterAssetInteractionMode()
        {
            using IEltadorApiScope apiScope = _instance.BeginApiScope();
            // Nothing is registered and walk navigation stays available when the interaction API
            // is missing, but the tool is still set to Select.
            if (apiScope.TryGetInteractionApi(out IEltadorInteractionApi? interactionApi))
            {
                // Only activate data callback if there isn't already one active
                if (_placeholderPlacedCallbackSubscriptionContext == null)
                    interactionApi.SetOnPlaceholderPlacedCallback(OnPlaceholderPlaced, out _placeholderPlacedCallbackSubscriptionContext);
                if (_updateDragAreaSelectionCallbackGeometrySubscriptionContext == null)
                    interactionApi.SetOnDragSelectionUpdateCallback(SceneEntityType.Geometry, 1, uint.MaxValue, OnUpdateDragAreaSelectionGeometry, out _updateDragAreaSelectionCallbackGeometrySubscriptionContext); 
                if (_updateDragAreaSelectionCallbackPlaceholderSubscriptionContext == null)
                    interactionApi.SetOnDragSelectionUpdateCallback(SceneEntityType.Placeholder, 1, uint.MaxValue, OnUpdateDragAreaSelectionPlaceholder, out _updateDragAreaSelectionCallbackPlaceholderSubscriptionContext);

                // Walk navigation stays disabled while in this mode. ResetState enables it again.
                RendererNavigationController.SetNavigationMethodAvailability(apiScope, RendererNavigationMethod.Walk, false);
            }
            
            // Set through the property rather than SwitchTool, so the previous tool's teardown
            // does not run here.
            ActiveTool = AssetInteractionTool.Select;
        }

        /// <summary>
        /// Checks whether an instance of an asset has been modified elsewhere (ie, move, rotate, remove, variant switch).
        /// </summary>
        public bool IsInstancedAssetModifiedElsewhere(RendererInstanceId entityId)
        {
            // Placeholders and customisation previews are never reported as modified elsewhere.
            // Neither are ids with no entity path.
            if (entityId.Type == SceneEntityType.Placeholder)
                return false;

            if (_assetPreviewController.IsCustomizationPreview(entityId))
                return false;

            if (!_rendererWorldUpdater.RendererIdPathLookup.TryGetValue(entityId, out EntityPath? path))
                return false;

            // Any entity-path operation in the same group counts. For example, if two instances
            // share group G and one of them has a pending delete, this returns true for the other
            // as well.
            ExportId groupMembershipId = _rendererWorldUpdater.EntityPathGroupMembershipIds[path];
            return PendingChanges.OfType<IEntityPathOperation>().Any(op => op.GroupId == groupMembershipId);
        }

        /// <summary>
        /// Applies all pending changes to the world and returns a list of operations that failed to apply.
        /// </summary>
        /// <returns>A list containing the failed <see cref="IAssetOperation"/>.</returns>
        public async Task<ICollection<IAssetOperation>> ApplyChangesAsync(IProgress<int> progress, IEnumerable<IAssetOperation> operations)
        {
            // While the flag is set, CAD updates that the commit itself triggers are ignored by
            // ApplyCadChanges. The finally block clears it even if execution throws.
            _applyingChanges = true;
            try
            {
                _pendingDiffUpdate = null;
                _currentVariantSwitches.Clear();

                // The world tree is put back to its state before any transformation, so the
                // operations run against the untransformed world.
                if (_originalWorldState != null)
                {
                    _world.Set(_originalWorldState);
                    _preTransformationWorldState =  null;
                }

                var operationArray = operations.ToArray();
                // Customisation previews are ended before committing. A preview rendered as a
                // placeholder is also removed from the renderer.
                foreach (var operation in operationArray.OfType<ISpatialOperation>())
                {
                    RendererInstanceId? actualInstanceId = _assetPreviewController.DeactivateAssetCustomisationPreview(operation.RendererInstanceId);
                    if (actualInstanceId is { Type: SceneEntityType.Placeholder } previewId)
                        RemovePlaceholderFromRenderer(previewId);
                }
                
                // Results correspond by index to operationArray, so result i describes
                // operationArray[i].
                var commitResults = await _assetModificator.ExecuteAssetOperationsAsync(_rendererActiveDocumentObserver.Source, progress, operationArray);
                var failed = new List<IAssetOperation>();
                for (var i = 0; i < commitResults.Length; i++)
                {
                    AssetOperationResult commitResult = commitResults[i];
                    if (!commitResult.WasSuccessful)
                    {
                        IAssetOperation operation = operationArray[i];
                        failed.Add(operation);
                        _logger.LogError($"Asset operation of type {operation.GetType().Name} failed due to: {commitResult.Error}");
                    }
                }
                
                // Removes the placeholders and pending entries of successful operations. Failed
                // operations stay in the pending list and are returned. RemovePlaceholders throws
                // when nothing is pending.
                RemovePlaceholders(placedAsset => !failed.Contains(placedAsset));
                
                return failed;
            }
            finally
            {
                _applyingChanges = false;
            }
        }

        /// <summary>
        /// Discards all pending operations and restores the state of the world.
        /// </summary>
        public void DiscardChanges()
        {
            // Calling this with an empty pending list is an error and throws.
            if (!HasPendingChanges)
                throw new InvalidOperationException("No changes to discard.");

            // The deferred CAD update is dropped because it was computed against the edited state
            // that is being discarded.
            _pendingDiffUpdate = null;
            _currentVariantSwitches.Clear();

            // Tell renderer adapter to clear all of the changes so far
            if (_originalWorldState != null)
            {
                // The renderer gets the original tree with a forced position refresh before the
                // local world tree is reset to it, so both show the pre-edit state.
                _rendererWorldUpdater.TrySendDiffUpdate(_originalWorldState, _materials.CreateSnapshot(), forceAssetInstancePositionRefresh: true);
                _world.Set(_originalWorldState);
                _originalWorldState = null;
                _preTransformationWorldState = null;
            }
            
            // Placeholders go first while the operations are still listed. Clearing the list
            // afterwards raises the Reset that clears the remaining edit state.
            RemovePlaceholdersInternal();
            _pendingChanges.Clear();
        }
        
        /// <summary>
        /// Removes all pending placeholders
        /// </summary>
        public void RemovePlaceholders(Func<IAssetOperation, bool>? filterFunction = null)
        {
            // Throws when nothing is pending, with the same message as DiscardChanges.
            if (!HasPendingChanges)
                throw new InvalidOperationException("No changes to discard.");
            
            RemovePlaceholdersInternal(filterFunction);
        }

        /// <summary>
        /// Operation behind the placeholder currently in placeholder edit mode. For untouched
        /// geometry it is created by CreateTransformationPlaceholder and enters the pending list
        /// only when AddOrUpdateTransformation records its first transformation.
        /// </summary>
        private ISpatialOperation? _transformationBaseOperation;
        
        /// <summary>
        /// A null filter removes everything. Otherwise only operations for which the filter returns
        /// true are removed from the renderer and the list.
        /// </summary>
        private void RemovePlaceholdersInternal(Func<IAssetOperation, bool>? filterFunction = null)
        {
            // The selection is cleared when it holds the transformation target, before that
            // target's placeholder disappears.
            if (_transformationBaseOperation is not null && _assetMouseState.SelectedEntities.Contains(_transformationBaseOperation.RendererInstanceId))
                _assetMouseState.ClearAllEntities();

            // All removals happen inside one editing scope of the asset world state.
            using (_rendererAssetWorldState.BeginEditingScope())
            {
                // Iterates over a copy because matching entries are removed from _pendingChanges
                // inside the loop.
                foreach (IAssetOperation? placedAsset in _pendingChanges.ToArray())
                {
                    if (filterFunction is null || filterFunction.Invoke(placedAsset))
                    {
                        // Only placements and transform operations own a placeholder. Other
                        // operations, such as DeleteOperation, are just dropped from the list.
                        switch (placedAsset)
                        {
                            case PlacedAsset placed:
                                RemovePlaceholderFromRenderer(placed.RendererInstanceId);
                                break;
                            case RendererTransformOperation transformed:
                                RemovePlaceholderFromRenderer(transformed.RendererInstanceId);
                                break;
                        }
                        
                        _pendingChanges.Remove(placedAsset);
                    }
                }

                RendererAssetInteractionHelper.UpdateWorld(_instance);
            }
        }

        /// <returns>All entity paths which refer to entity that has been modified through operations in <see cref="PendingChanges"/>.</returns>
        public IEnumerable<EntityPath> GetAssetsInPendingChanges(ExportedModelInstance geometry)
        {
            // Lists the entity paths of transform and delete operations in list order. A path
            // touched by both kinds of operation appears twice.
            var result = new List<EntityPath>();
            
            foreach (IAssetOperation? operation in _pendingChanges)
            {
                switch (operation)
                {
                    case RendererTransformOperation transformOperation:
                        result.Add(transformOperation.EntityPath);
                        break;
                    case DeleteOperation deleteOperation:
                        result.Add(deleteOperation.EntityPath);
                        break;
                }
            }
            
            return result;
        }

        /// <summary>
        /// Updates the world given a modified cad <paramref name="geometry"/>.
        /// Allows Cad changes to flow through Eltador, so that all modification can be confirmed as a batch together.
        /// Removes extraneous variant switches if they have since been modified in Revit
        /// </summary>
        public void ApplyCadChanges(ExportedModelInstance geometry)
        {
            // Don't interfere with intended changes caused by the rengine
            if (_applyingChanges)
                return;
            
            // With live updates off, the call is stored and replayed by the LiveUpdatesState
            // handler. A later call replaces the stored one.
            if (!_liveUpdatesState.LiveUpdatesEnabled)
            {
                _pendingDiffUpdate = () => ApplyCadChanges(geometry);
                return;
            }

            _pendingDiffUpdate = null;

            // With pending edits of existing geometry, the diff is taken against the saved
            // original tree. Otherwise it is taken against the last root sent to the renderer.
            TreeDifferences diff = _originalWorldState != null
                                 ? new(_originalWorldState, geometry)
                                 : _rendererWorldUpdater.GetDifferenceFromLastRoot(geometry);
            
            // Mutable copies. Paths handled by pending operations are removed from
            // removedEntities, so the later steps only see paths that nothing pending covers.
            var removedEntities  = diff.RemovedPaths.ToList();
            var addedEntities    = diff.AddedModels .ToList();
            
            // Paths to cut from the original tree, keyed by export instance id. Dictionary.Add
            // throws if the same instance id is queued twice.
            var pathsToDelete = new Dictionary<ExportId, (EntityPath Path, ExportId GroupId)>();
            
            if (removedEntities.Count > 0)
            {
                // If the asset which was modified is removed, cancel the operation
                if (_transformationBaseOperation != null && _assetMouseState.SelectedEntities.Contains(_transformationBaseOperation.RendererInstanceId))
                    _assetMouseState.ClearAllEntities();
                
                // Remove all operations whose asset path is part of a removed branch of the renderer's world.
                if (removedEntities.Count > 0)
                {
                    // A transform operation whose entity path the CAD removed is dropped, together
                    // with its placeholder preview, and its path is queued for deletion. This
                    // happens only when ending the preview gives back a placeholder id.
                    foreach (var operation in _pendingChanges.OfType<RendererTransformOperation>().ToArray())
                    {
                        if (removedEntities.Contains(operation.EntityPath))
                        {
                            if (_assetPreviewController.DeactivateAssetCustomisationPreview(operation.RendererInstanceId) is { Type: SceneEntityType.Placeholder } previewId)
                            {
                                RemovePlaceholderFromRenderer(previewId);
                                _pendingChanges.Remove(operation);
                                removedEntities.Remove(operation.EntityPath);
                                pathsToDelete.Add(operation.EntityPath.InstanceId, (operation.EntityPath, operation.GroupId));
                            }
                        }
                    }

                    // Remove any extraneous variant switches
                    foreach (var operation in _pendingChanges.OfType<PlacedAsset>().ToArray())
                    {
                        if (_currentVariantSwitches.TryGetValue(operation.RendererInstanceId, out var variantSwitch) && removedEntities.Contains(variantSwitch.Item1.EntityPath))
                        {
                            if (_assetPreviewController.DeactivateAssetCustomisationPreview(operation.RendererInstanceId) is { Type: SceneEntityType.Placeholder } previewId)
                            {
                                RemovePlaceholderFromRenderer(previewId);
                                _pendingChanges.Remove(operation);
                                _currentVariantSwitches.Remove(operation.RendererInstanceId);
                            }
                        }
                    }
                }
                
                if (removedEntities.Count > 0)
                {
                    // Removed paths still matched by transform operations or variant switches are
                    // handled here. RemovePlaceholdersInternal also removes their placeholders
                    // from the renderer.
                    RemovePlaceholdersInternal(op =>
                    {
                        if (op is RendererTransformOperation transformOperation && removedEntities.Contains(transformOperation.EntityPath))
                        {
                            removedEntities.Remove(transformOperation.EntityPath);
                            pathsToDelete.Add(transformOperation.EntityPath.InstanceId, (transformOperation.EntityPath, transformOperation.GroupId));
                            return true;
                        }
                        if (op is PlacedAsset placedAsset &&
                            _currentVariantSwitches.TryGetValue(placedAsset.RendererInstanceId, out var switchItem) &&
                            removedEntities.Contains(switchItem.Item1.EntityPath))
                        {
                            _currentVariantSwitches.Remove(placedAsset.RendererInstanceId);
                            return true;
                        }
                        return false;
                    });
                }
            }

            // Look for delete operations in the pending changes that have been removed now, and get rid of them
            if (_originalWorldState is not null && removedEntities.Count > 0)
            {
                foreach (var delete in _pendingChanges.OfType<DeleteOperation>().ToArray())
                {
                    if (removedEntities.Contains(delete.EntityPath))
                        _pendingChanges.Remove(delete);
                }
            }
            
            // Update original world state for future diffs
            if (_originalWorldState != null)
            {
                // Each remaining removed path is queued with its parent path and the parent's
                // instance id as group id. For example, a removed path P under parent Q gives the
                // entry P.InstanceId -> (Q, Q.InstanceId).
                foreach (var path in removedEntities)
                {
                    pathsToDelete.Add(path.InstanceId, (path.Parent, path.Parent.InstanceId));
                }

                // Added models are grouped under their parent's instance id. For example, two new
                // children of parent R produce one entry R -> [c1, c2].
                var pathsToAdd = new Dictionary<ExportId, List<ExportId>>();
                foreach (var path in addedEntities)
                {
                    ExportId parentId = path.Path.Parent.InstanceId;
                    if (!pathsToAdd.TryGetValue(parentId, out List<ExportId>? addedPaths))
                    {
                        addedPaths         = [];
                        pathsToAdd[parentId] = addedPaths;
                    }

                    addedPaths.Add(path.Path.InstanceId);
                }

                if (pathsToDelete.Count > 0 || pathsToAdd.Count > 0)
                {
                    // The filtered tree becomes the new baseline, so later diffs and
                    // DiscardChanges include the CAD changes but not the pending edits.
                    _originalWorldState = RendererUtils.FilterWorldModel(_originalWorldState, pathsToDelete, geometry, pathsToAdd).Item1;
                    _world.Set(_originalWorldState);
                }
            }
        }

        /// <summary>
        /// Removes a placeholder model referred to by an existing ChangeOperation, without removing the ChangeOperation.
        /// Use when a change operation is cancelled from preview and we need to remove the visualisation data for it.
        /// </summary>
        private void RemovePlaceholderFromRenderer(RendererInstanceId instanceId, PlaceholderModelType type = PlaceholderModelType.Normal)
        {
            // Geometry ids resolve to the placeholder of their customisation preview. If there is
            // no placeholder preview, nothing is removed.
            if (instanceId.Type != SceneEntityType.Placeholder)
            {
                if (_assetPreviewController.DeactivateAssetCustomisationPreview(instanceId) is { Type: SceneEntityType.Placeholder } previewId)
                    instanceId = previewId;
                else
                    return;
            }

            // The placeholder model is looked up through the asset key of the instance's model id.
            // If it is missing, this throws KeyNotFoundException.
            var assetKey = _rendererAssetWorldState.GetAssetKeyForPlaceholder(instanceId.ModelId);
            if (!_rendererAssetWorldState.TryGetPlaceholderModel(assetKey, out PlaceholderModel placeholderModel))
                throw new KeyNotFoundException($"Could not find the placholder model for the given asset key ({assetKey.VariantId}, {assetKey.Source}).");
            _rendererAssetWorldState.RemovePlaceholderInstance(placeholderModel, instanceId.InstanceId, type);
        }
        #endregion

        #region Tool management
        
        /// <summary>
        /// Cancels the current operation if possible. 
        /// </summary>
        /// <returns>False if there is no valid operation to cancel, or the Eltador instance is not running.</returns>
        public bool TryCancelCurrentOperation()
        {
            // Each tool decides what cancelling means. Only Move, Rotate and Replace can cancel a
            // drag that is in progress.
            switch (ActiveTool)
            {
                case AssetInteractionTool.Select:
                    // In Select, cancelling only leaves drag-area selection, and false is
                    // returned.
                    IsInDragAreaSelectionMode = false;
                    return false;
                case AssetInteractionTool.PlaceSingleAsset or AssetInteractionTool.MultiAssetPlacement:
                    return ResetToSelectionTool();
                case AssetInteractionTool.Move or AssetInteractionTool.Rotate or AssetInteractionTool.Replace:
                    // With no drag running, cancelling a transform tool falls back to the Select
                    // tool.
                    if (!_isTransformationInProgress)
                        return ResetToSelectionTool();

                    using (IEltadorApiScope apiScope = _instance.BeginApiScope())
                    {
                        if (!apiScope.TryGetPlaceholderApi(out IEltadorPlaceholderApi? placeholderApi))
                            return false;
                        // Puts the placeholder back at the base operation's stored transform. The
                        // renderer then reports the cancellation through the status event.
                        placeholderApi.CancelCurrentPlaceholderTransformation(_transformationBaseOperation!.Transformation.ToFloatMat4());
                        return true;
                    }
            }

            // Reached only by tools that none of the cases handles.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Cancels all multi-step, interactive placeholder editing operations.
        /// </summary>
        /// <returns>False if the renderer was already in <see cref="AssetInteractionTool.Select"/> and true otherwise.</returns>
        public bool ResetToSelectionTool() => SwitchTool(AssetInteractionTool.Select);
        
        /// <summary>
        /// Returns false when the tool is already active. Otherwise it tears down the tool being
        /// left and returns true.
        /// </summary>
        private bool SwitchTool(AssetInteractionTool tool)
        {
            if (ActiveTool == tool)
                return false;

            // The switch is on the tool being left, because that tool's mode has to be ended
            // before the new one is set.
            switch (ActiveTool)  // Source tool, the one we are leaving
            {
                case AssetInteractionTool.Select:
                    ActiveTool                = tool;
                    IsInDragAreaSelectionMode = false;
                    return true;
                case AssetInteractionTool.PlaceSingleAsset:
                    EndPlacingSingleAsset();
                    ActiveTool = tool;
                    return true;
                case AssetInteractionTool.MultiAssetPlacement:
                    DeactivateMultiAssetPlacementTool();
                    ActiveTool = tool;
                    return true;
                case AssetInteractionTool.Move:
                case AssetInteractionTool.Rotate:
                case AssetInteractionTool.Replace:
                    // ActiveTool is assigned first. Transformation mode ends only when leaving
                    // Move, Rotate or Replace for a tool outside that group, so switching between
                    // them keeps the placeholder.
                    ActiveTool = tool;
                    if (!IsTransformTool(tool))
                        EndTransformationMode();
                    return true;
            }

            throw new NotImplementedException();
        }

        public void ActivateSingleAssetPlacementTool(AssetPlacementDefinition? definition = null)
        {
            // SwitchTool is called only when needed, so the current placement is not ended twice.
            if (ActiveTool != AssetInteractionTool.PlaceSingleAsset)
                SwitchTool(AssetInteractionTool.PlaceSingleAsset);

            // Without a definition, the tool is activated but no placement starts.
            if (definition != null)
            {
                // If we were just changing the placed asset, end current placement and start next one
                EndPlacingSingleAsset();
                // Switching to a different asset means ending the current placement before
                // starting the next one with the new model.
                BeginPlacingSingleAsset(definition);
            }
        }

        /// <summary>
        /// Starts a placement for the definition's placeholder model. Requires the PlaceSingleAsset
        /// tool to be active.
        /// </summary>
        private void BeginPlacingSingleAsset(AssetPlacementDefinition definition)
        {
            // Throws InvalidOperationException unless PlaceSingleAsset is active.
            VerifyState(AssetInteractionTool.PlaceSingleAsset);

            using (IEltadorApiScope apiScope = _instance.BeginApiScope())
            {
                // The placement starts only when the placeholder, interaction and world APIs are
                // all available. Otherwise the call does nothing.
                if (apiScope.TryGetPlaceholderApi(out IEltadorPlaceholderApi? placeholderApi)
                    && apiScope.TryGetInteractionApi(out IEltadorInteractionApi? interactionApi)
                    && apiScope.TryGetWorldApi(out IEltadorWorldApi? worldApi))
                {
                    PlaceholderModel placeholderModel = GetOrCreatePlaceholderModel(definition, placeholderApi);

                    // The world is updated after the model may have been created and before
                    // placement mode is entered with its id.
                    RendererAssetInteractionHelper.UpdateWorld(_instance);
                    interactionApi.EnterSingleAssetPlacementMode(placeholderModel.Id);

                    // Also raises the model's instance count, which ClearCurrentPlacementData
                    // lowers again.
                    SetCurrentPlacementData(placeholderModel, definition);

                    // Returns only after the renderer has drawn one frame.
                    worldApi.WaitForNumFramesRendered(numFrames: 1);
                }
            }
        }

        /// <summary>
        /// Leaves single placement mode in the renderer and drops the placement data.
        /// </summary>
        public void EndPlacingSingleAsset()
        {
            // Throws unless PlaceSingleAsset is the active tool. SwitchTool calls this before
            // changing ActiveTool, so the check passes there.
            VerifyState(AssetInteractionTool.PlaceSingleAsset);
            
            using IEltadorApiScope apiScope = _instance.BeginApiScope();
            if (apiScope.TryGetInteractionApi(out IEltadorInteractionApi? interactionApi))
            {
                // The placement data is kept when the interaction API is missing.
                interactionApi.LeaveSingleAssetPlacementMode();
                ClearCurrentPlacementData();
            }
        }

        private void SetCurrentPlacementData(PlaceholderModel placeholderModel, AssetPlacementDefinition definition)
        {
            _currentPlacementData = (placeholderModel, definition);
            // Each SetCurrentPlacementData adds one to the model's instance count, balanced by one
            // decrement in ClearCurrentPlacementData.
            _currentPlacementData.PlaceholderModel.IncrementInstanceCount();
            
            RaisePropertyChanged(nameof(IsPlacingSingleAsset));
        }

        private void ClearCurrentPlacementData()
        {
            // The null-conditional call handles the state where no placement was set.
            _currentPlacementData.PlaceholderModel?.DecrementInstanceCount();
            _currentPlacementData = default;
            
            RaisePropertyChanged(nameof(IsPlacingSingleAsset));
        }

        /// <summary>
        /// Definition.Id of a PlacedAsset holds the variant id (see PlaceAsset), so id is compared
        /// against variant ids of pending placements.
        /// </summary>
        public bool IsPlacingAsset(Guid id) => PendingChanges.OfType<PlacedAsset>().Any(pa => pa.Definition.Id == id);
            
        /// <summary>
        /// Called when the native Eltador code signals us on the input event that we entered using <see cref="EnterSingleAssetPlacementMode"/>.
        /// </summary>
        private void OnPlaceholderPlaced(uint placeholderId, uint instanceCount, PlaceholderTransformation placeholderTransformation)
        {
            // Placements are recorded only while the single-asset tool is still active. The work
            // is queued on the dispatcher with the placement data current when it runs.
            if (ActiveTool == AssetInteractionTool.PlaceSingleAsset)
                _dispatcher.InvokeAsync(() => PlaceAsset(_currentPlacementData.PlaceholderModel!, _currentPlacementData.Definition!, placeholderTransformation));
        }

        /// <param name="placeholder">The asset to create.</param>
        /// <param name="placeholderTransformation">The asset's initial placement into renderer space.</param>
        /// <returns>The <see cref="RendererInstanceId"/> for the placed asset, or the default value if it was not possible to place.</returns>
        private RendererInstanceId PlaceAsset(PlaceholderModel placeholder, AssetPlacementDefinition placementDefinition, PlaceholderTransformation placeholderTransformation)
        {
            // The instance id is used even if adding the instance fails.
            uint instanceId = GetPlaceholderInstanceId();

            try
            {
                // A failure is logged and reported as the default id, and nothing is recorded as
                // pending.
                _rendererAssetWorldState.AddPlaceholderInstance(placeholder, instanceId, placeholderTransformation, PlaceholderModelType.Normal);
            }
            catch (Exception e)
            {
                _logger.LogException(e);
                return default;
            }
            
            RendererAssetInteractionHelper.UpdateWorld(_instance);
            
            // The PlacedAsset stores both the raw placeholder transformation and its matrix form.
            // Later edits update Transformation.
            var placedAsset = new PlacedAsset
            {
                Definition = new AssetDefinition
                {
                    Id = placementDefinition.VariantId,
                    Name = placementDefinition.Name,
                    Outline = placementDefinition.Outline,
                },
                Source = placementDefinition.Source,
                RendererInstanceId = new RendererInstanceId(placeholder.Id, instanceId, SceneEntityType.Placeholder),
                PlaceholderTransformation = placeholderTransformation,
                Transformation = placeholderTransformation.ToMatrix()
            };
            // Added after the renderer world update, so the new instance already exists when
            // handlers of the pending list react.
            _pendingChanges.Add(placedAsset);

            // The event carries the variant id, the placement kind and the source.
            AssetPlaced?.Invoke(this, new AssetPlacementUserAction(placedAsset.Definition.Id, "SingleAssetPlacement", placedAsset.Source));
            return placedAsset.RendererInstanceId;
        }
        #endregion

        #region Multi-Asset-Placement
        
        /// <summary>
        /// Geometry and placeholder callbacks share one handler and differ only in the entity type
        /// they pass.
        /// </summary>
        private void OnUpdateDragAreaSelectionGeometry(ScreenAreaSelectionEvent selectionEvent, int numberOfSelectedEntities, IntPtr selectedEntityIdsPtr)
        {
            OnUpdateDragAreaSelection(selectionEvent, numberOfSelectedEntities, selectedEntityIdsPtr, SceneEntityType.Geometry);
        }

        private void OnUpdateDragAreaSelectionPlaceholder(ScreenAreaSelectionEvent selectionEvent, int numberOfSelectedEntities, IntPtr selectedEntityIdsPtr)
        {
            OnUpdateDragAreaSelection(selectionEvent, numberOfSelectedEntities, selectedEntityIdsPtr, SceneEntityType.Placeholder);
        }

        /// <summary>
        /// Only a Finished event with the Select tool active and drag mode on is stored.
        /// Intermediate events are ignored.
        /// </summary>
        private void OnUpdateDragAreaSelection(ScreenAreaSelectionEvent selectionEvent, int numberOfSelectedEntities, IntPtr selectedEntityIdsPtr, SceneEntityType entityType)
        {
            if (!IsInDragAreaSelectionMode || ActiveTool != AssetInteractionTool.Select)
                return;

            if (selectionEvent == ScreenAreaSelectionEvent.Finished)
            {
                // Copies numberOfSelectedEntities ModelEntityId values from native memory into a
                // managed array. The renderer's buffer is not kept.
                _lastSelections[entityType] = MarshallingHelper.MarshallToStructArray<ModelEntityId>((uint)numberOfSelectedEntities, selectedEntityIdsPtr);
                // Rapid Finished events for both types end up in one UpdateDragAreaSelection call.
                _multiSelectionDebouncer.Debounce();
            }
        }

        private void UpdateDragAreaSelection()
        {
            // The entries are copied and the dictionary cleared first, so events arriving while
            // the selection is applied start a new batch.
            var selection = _lastSelections.ToArray();
            _lastSelections.Clear();
            foreach (var (type, ids) in selection)
                _assetMouseState.SelectMultipleEntities(ids, type);
        }
        
        private PlaceholderModel GetOrCreatePlaceholderModel(AssetPlacementDefinition definition, IEltadorPlaceholderApi placeholderApi)
        {
            // Models are shared per variant id and source, so placing the same variant twice
            // reuses one model.
            var assetKey = new AssetModelKey(definition.VariantId, definition.Source);
            if (_rendererAssetWorldState.TryGetPlaceholderModel(assetKey, out PlaceholderModel assetPlaceholder))
                return assetPlaceholder;
            
            // A new model takes its id from the view id manager and is registered locally before
            // the renderer model is created with the same id.
            assetPlaceholder = new PlaceholderModel((uint)_eltadorViewIdManager.PlaceholderIds.GetId(), definition.ToPlaceholderData());
            _rendererAssetWorldState.AddPlaceholderModel(assetKey, assetPlaceholder);
            placeholderApi.CreatePlaceholderModel(assetPlaceholder.Id, assetPlaceholder.Data);
            
            return assetPlaceholder;
        }

        /// <summary>
        /// Throws InvalidOperationException listing the expected tools when the active tool is none
        /// of them.
        /// </summary>
        private void VerifyState(params AssetInteractionTool[] expected)
        {
            if (!expected.Contains(ActiveTool))
                throw new InvalidOperationException($"Expected {string.Join("|", expected)}, but we are in {ActiveTool}.");
        }
        #endregion

        #region Customise, Delete, Replace

        /// <summary>
        /// Applies one customisation set to all given instances through the batch overload.
        /// </summary>
        public void CustomizeAssets(IEnumerable<RendererInstanceId> instances, PlacedAssetCustomizations? customizations)
        {
            CustomizeAssets(
            [
                (instances, customizations)
            ]);
        }

        /// <summary>
        /// Each pair applies its customisations to its instances. A preview is activated for every
        /// instance, and the pending operations are created, updated or removed so they match.
        /// </summary>
        public void CustomizeAssets(IEnumerable<(IEnumerable<RendererInstanceId> instances, PlacedAssetCustomizations? customizations)> values)
        {
            // IsCustomizing is true for the whole run and is reset in the finally block, even on
            // an early return or an exception.
            IsCustomizing = true;
            // All pending-list edits in this method produce a single HasPendingChanges check when
            // the scope ends.
            using (new PendingChangesScope(this))
            {
                try
                {
                    var parametricCustomiserData = values.SelectMany(value =>
                    {
                        // No customisations, or customisations without submesh materials,
                        // serialise to null. Such an instance is treated like one that was never
                        // customised.
                        string? serializedData = value.customizations is null || !value.customizations.Value.SubmeshMaterials.Any()
                            ? null
                            : PlacedAssetCustomizations.Serialize(value.customizations.Value);
                        return value.instances.Select(id =>
                        {
                            // The current preview is ended first. Its id, if any, tells whether
                            // the instance is shown as customised geometry or as a placeholder.
                            RendererInstanceId? previewId = _assetPreviewController.DeactivateAssetCustomisationPreview(id);
                            dmat4 currentTransformation = default;
                            if (previewId is { Type: SceneEntityType.Geometry } previewGeometryId)
                            {
                                if (!_rendererAssetWorldState.TryGetAssetInstance(previewGeometryId, out var sentModelInstance))
                                    throw new KeyNotFoundException();

                                // True when the geometry's stored customisations match the new
                                // data, with null treated like an empty string on both sides.
                                bool unchanged = true;
                                currentTransformation = sentModelInstance.Item2;
                                if ((((SentAssetModel)sentModelInstance.Item1.Model).Customizations ?? string.Empty) != (serializedData ?? string.Empty))
                                    unchanged = false;

                                return (id, previewGeometryId, currentTransformation, unchanged, serializedData);
                            }

                            // For ids without a geometry preview, the default transform is
                            // returned and the flag is true.
                            return (id, previewId ?? id, currentTransformation, true, serializedData);
                        }).ToArray();
                    }).ToArray();
                        
                    RendererAssetInteractionHelper.UpdateWorld(_instance);
                    // Previews are activated in one call. The returned ids are zipped back to the
                    // collected entries, in the same order.
                    var renderedParametricModels = _assetPreviewController.ActivateAssetCustomisationPreviews(
                                                                              parametricCustomiserData.Select(t => t.Item2),
                                                                              parametricCustomiserData.Select(t => t.Item5));

                    foreach (var (c, m) in parametricCustomiserData.Zip(renderedParametricModels))
                    {
                        var (fromId, geometryId, oldTransformation, needsUpdate, serializedData) = c;
                        
                        // If the source is a set of changed variants, or the actual asset, and the data has actually changed
                        var actualInstanceId = m != null ? (RendererInstanceId)m : geometryId;
                        bool found = false;
                        for (int i = 0; i < PendingChanges.Count; i++)
                        {
                            IAssetOperation operation = PendingChanges[i];
                            if (operation is RendererTransformOperation existingTransformation && existingTransformation.RendererInstanceId == fromId)
                            {
                                // When the customisations match and the stored transform equals
                                // the preview's transform, the operation no longer changes
                                // anything and is removed. Otherwise it keeps the new data and
                                // renderer id.
                                if (needsUpdate && oldTransformation == existingTransformation.Transformation)
                                {
                                    _pendingChanges.RemoveAt(i);
                                }
                                else
                                {
                                    _pendingChanges[i] = existingTransformation with
                                    {
                                        ParametricOptionsData = serializedData,
                                        RendererInstanceId    = actualInstanceId
                                    };
                                }
                                found = true;
                                break;
                            }
                            if (operation is PlacedAsset placement && placement.RendererInstanceId == fromId)
                            {
                                // A placement keeps its definition and transform and only takes
                                // the new data and renderer id.
                                _pendingChanges[i] = placement with
                                {
                                    ParametricOptionsData = serializedData,
                                    RendererInstanceId = actualInstanceId,
                                };
                                
                                // The variant switch follows the placement to its new renderer id.
                                if (_currentVariantSwitches.TryGetValue(placement.RendererInstanceId, out var variantSwitch))
                                {
                                    _currentVariantSwitches[actualInstanceId] = (variantSwitch.Item1, (PlacedAsset)_pendingChanges[i]);
                                    _currentVariantSwitches.Remove(placement.RendererInstanceId);
                                }
                                
                                found = true;
                            }

                            if (found)
                                break;
                        }

                        // The instance is selected under its new id so the selection does not
                        // point at the ended preview.
                        _assetMouseState.SelectEntity(actualInstanceId);

                        if (found)
                            continue;
                        
                        // With no pending operation for the instance, a transform operation is
                        // added only when the new customisation data differs from the data already
                        // sent. It keeps the sent transform.
                        EntityPath path = _rendererWorldUpdater.RendererIdPathLookup[fromId];
                        if (!_rendererAssetWorldState.TryGetAssetInstance((RendererInstanceId)_rendererWorldUpdater.Instances[path], out var entity))
                        {
                            _logger.LogError($"Failed to get asset transformation");
                            // Stops processing the remaining entries. The finally block still
                            // clears IsCustomizing.
                            return;
                        }

                        if (((SentAssetModel)entity.Item1.Model).Customizations != serializedData)
                        {
                            _pendingChanges.Add(new RendererTransformOperation
                            {
                                RendererInstanceId    = actualInstanceId,
                                ParametricOptionsData = serializedData,
                                Transformation        = entity.Item2,
                                EntityPath            = path,
                                GroupId               = _rendererWorldUpdater.EntityPathGroupMembershipIds[path],
                            });
                        }
                    }

                    RendererAssetInteractionHelper.UpdateWorld(_instance);
                }
                finally
                {
                    IsCustomizing = false;
                }
            }
        }

        public void DeleteEntities(IEnumerable<RendererInstanceId> entities)
        {
            // Placeholders are removed through DeletePlaceholders. Geometry is removed from the
            // renderer, and each removed path becomes a DeleteOperation. A world update is forced
            // only when the fallback path below ran.
            bool needsWorldUpdate = false;
            using (new PendingChangesScope(this))
            {
                // Materialised once, because the sequence is filtered twice below.
                entities = [.. entities];
                
                var placeholders = entities.Where(e => e.Type == SceneEntityType.Placeholder);
                // Edit mode is left before the edited placeholder is deleted.
                if (_transformationBaseOperation is not null && placeholders.Contains(_transformationBaseOperation.RendererInstanceId))
                    LeavePlaceholderEditMode();
                
                // Returns the entity path and group id for each deleted placeholder that needs a
                // DeleteOperation.
                IEnumerable<(EntityPath Path, ExportId GroupId)> placeholderOperations = DeletePlaceholders(placeholders);

                using IEltadorApiScope apiScope = _instance.BeginApiScope();
                
                // Geometry removal needs the world API, so this throws when Eltador is not
                // running.
                if (!apiScope.TryGetWorldApi(out IEltadorWorldApi? worldApi))
                    throw new EltadorNotStartedException();
                
                var added = new List<(EntityPath Path, ExportId GroupId)>();
                
                foreach (RendererInstanceId instanceId in entities.Where(e => e.Type == SceneEntityType.Geometry).ToArray())
                {
                    try
                    {
                        // On KeyNotFoundException, the fallback removes the instance from local
                        // state and from the renderer directly. It then either drops the pending
                        // placement for that id or collects the path of its transform operation
                        // for deletion.
                        added.AddRange(RemoveAssetsFromRenderer([instanceId]));
                    }
                    catch (KeyNotFoundException)
                    {
                        needsWorldUpdate = true;
                        _rendererAssetWorldState.RemoveAssetInstance(instanceId);
                        worldApi.RemoveModelInstance((int)instanceId.ModelId, (int)instanceId.InstanceId);
                        for (int i = 0; i < _pendingChanges.Count; i++)
                        {
                            if (_pendingChanges[i] is PlacedAsset placedAsset && placedAsset.RendererInstanceId == instanceId)
                            {
                                _pendingChanges.RemoveAt(i);
                                break;
                            }
                            
                            if (_pendingChanges[i] is RendererTransformOperation transformation && transformation.RendererInstanceId == instanceId)
                            {
                                added.Add((transformation.EntityPath, transformation.GroupId));
                                break;
                            }
                        }
                    }
                }

                // Every collected pair becomes one DeleteOperation. The second item is the group
                // id, despite its local name.
                placeholderOperations = placeholderOperations.Concat(added);
                foreach ((EntityPath path, ExportId exportedInstanceId) in placeholderOperations)
                {
                    _pendingChanges.Add(new DeleteOperation
                    {
                        EntityPath = path,
                        GroupId    = exportedInstanceId,
                    });
                }
            }

            // Only the fallback path touched the renderer world directly, so only then is a world
            // update needed here.
            if (needsWorldUpdate)
                RendererAssetInteractionHelper.UpdateWorld(_instance);
        }

        public IEnumerable<RendererInstanceId> ReplaceEntities(IEnumerable<RendererInstanceId> entities, AssetPlacementDefinition definition)
        {
            var newInstances = new List<RendererInstanceId>();

            // Replaces one entity with the new definition at the same transform. The deletion is
            // kept, the old transform operation is dropped, and the replacement is recorded as a
            // variant switch.
            void SwitchVariant(RendererInstanceId existingId, PlaceholderTransformation placeholderTransform)
            {
                // Adds a DeleteOperation for the existing entity, and the placement below adds a
                // PlacedAsset after it.
                DeleteEntities([existingId]);
                RendererInstanceId newInstance = PlaceAsset(definition, placeholderTransform);
                newInstances.Add(newInstance);
                
                // Remove the transformation from the list of pending changes, but keep the deletion which was created above by DeleteEntities
                // Whatever transformation has been applied in the placeholder will now be the starting transformation for the variant
                foreach (var transform in _pendingChanges.OfType<RendererTransformOperation>().ToArray())
                {
                    if (transform.RendererInstanceId == existingId)
                    {
                        _pendingChanges.Remove(transform);
                        break;
                    }
                }

                // A failed placement returns the default id, and no variant switch is recorded for
                // it.
                if (newInstance == default)
                    return;

                // If this asset was already a replaced version of another asset, save the pending deletion from the initial version so that it will be removed later if asset operations are committed
                // If this is the first time the asset has been replaced, save the deletion operation that was just added, and the asset operation replacing it
                // and save the initial deletion for future replacements that are later cancelled
                if (_currentVariantSwitches.TryGetValue(existingId, out var existingVariantSwitch))
                {
                    _currentVariantSwitches[newInstance] = (existingVariantSwitch.Item1, (PlacedAsset)_pendingChanges[^1]); // Needs to be established in the same order as the children
                    _currentVariantSwitches.Remove(existingId);
                }
                else
                {
                    try
                    {
                        // Takes the two most recent pending entries, the DeleteOperation and
                        // PlacedAsset just added. If they do not have those types, the cast fails
                        // and no entry is recorded.
                        _currentVariantSwitches[newInstance] = ((DeleteOperation)_pendingChanges[^2], (PlacedAsset)_pendingChanges[^1]); // Needs to be established in the same order as the children
                    }
                    catch
                    {
                    }
                }
            }

            // One scope covers all replacements, so HasPendingChanges is checked once at the end.
            using (new PendingChangesScope(this))
            {
                foreach (RendererInstanceId id in entities)
                {
                    switch (id.Type)
                    {
                        // Geometry starts from its rendered transform and placeholders from their
                        // current placeholder transform. Ids with no known transform are skipped.
                        case SceneEntityType.Geometry:
                            if (_rendererAssetWorldState.TryGetAssetInstance(id, out var renderedAsset))
                                SwitchVariant(id, renderedAsset.Item2.ToPlaceholderTransformation());
                            break;
                        case SceneEntityType.Placeholder:
                            if (_rendererAssetWorldState.TryGetPlaceholderTransform(id, out dmat4 tr))
                                SwitchVariant(id, tr.ToPlaceholderTransformation());
                            break;
                        default:
                            throw new NotImplementedException();
                    }
                }
            }

            return newInstances;
        }
        
        /// <returns>True if the passed <see cref="AssetInteractionTool"/> is used for transforming an asset.</returns>
        private static bool IsTransformTool(AssetInteractionTool tool) => tool is AssetInteractionTool.Move or AssetInteractionTool.Rotate or AssetInteractionTool.Replace;
        
        /// <summary>
        /// While alive, it suppresses the owner's per-item pending-change handling. Disposing it
        /// replays one Reset.
        /// </summary>
        class PendingChangesScope : Disposable
        {
            private readonly RendererAssetInteractionController _rendererAssetInteractionController;

            public PendingChangesScope(RendererAssetInteractionController rendererAssetInteractionController)
            {
                _rendererAssetInteractionController                    = rendererAssetInteractionController;
                // Registers itself on construction, so creating the scope is enough to start
                // suppressing events.
                _rendererAssetInteractionController._pendingChangesScope = this;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    _rendererAssetInteractionController._pendingChangesScope = null;
                    // A single Reset makes OnPendingChangesChanged raise HasPendingChanges and
                    // clear edit state if the list ended up empty.
                    _rendererAssetInteractionController.OnPendingChangesChanged(
                        this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                }
            }
        } 
        #endregion

        #region Distribute Asset Sets

        public AssetDistributionState AssetDistributionState
        {
            get => _assetDistributionState;
            // Changes notify the UI through SetProperty.
            private set => SetProperty(ref _assetDistributionState, value);
        }

        public MultiAssetPlacementAreaSelectionMethod AreaSelectionMethod
        {
            get => _areaSelectionMethod;
            set
            {
                // The renderer is updated only when the value actually changes.
                // ActivateMultiAssetPlacementTool pushes the current value on entry.
                if (SetProperty(ref _areaSelectionMethod, value))
                {
                    using IEltadorApiScope apiScope = _instance.BeginApiScope();
                    if (apiScope.TryGetInteractionApi(out IEltadorInteractionApi? interactionApi))
                        interactionApi.SetAssetAreaSelectionMethod(value);
                }
            }
        }

        /// <summary>
        /// Assets will be distributed this amount of units away from a single cursor point. Used for <see cref="MultiAssetPlacementAreaSelectionMethod.SquareAroundCursor"/>
        /// </summary>
        public const float RectangularAreaSquareWidth = MathF.PI / 10.0f;
        /// <summary>
        /// Starts at a quarter of RectangularAreaSquareWidth, which gives about 0.0785 for π/10 ≈
        /// 0.314.
        /// </summary>
        private float _rectangularAreaWidth = RectangularAreaSquareWidth * 0.25f;
        public float RectangularAreaWidth
        {
            get => _rectangularAreaWidth;
            set
            {
                // As with the area method, the renderer is told only about real changes.
                if (SetProperty(ref _rectangularAreaWidth, value))
                {
                    using IEltadorApiScope apiScope = _instance.BeginApiScope();
                    if (apiScope.TryGetInteractionApi(out IEltadorInteractionApi? interactionApi))
                        interactionApi.SetRectangleSelectionWidth(value);
                }
            }
        }

        /// <summary>
        /// Enters multi-placement mode and pushes the current area method and width, because their
        /// setters only push when a value changes.
        /// </summary>
        public void ActivateMultiAssetPlacementTool()
        {
            if (ActiveTool != AssetInteractionTool.MultiAssetPlacement)
            {
                SwitchTool(AssetInteractionTool.MultiAssetPlacement);
                using IEltadorApiScope apiScope = _instance.BeginApiScope();
                if (apiScope.TryGetInteractionApi(out IEltadorInteractionApi? interactionApi))
                {
                    interactionApi.EnterMultiAssetPlacementMode();
                    interactionApi.SetAssetAreaSelectionMethod(AreaSelectionMethod);
                    interactionApi.SetRectangleSelectionWidth(RectangularAreaWidth);
                }
            }
        }

        /// <summary>
        /// Stops any running generation, waits until it has finished, then removes the generated
        /// placeholders and leaves the mode.
        /// </summary>
        private void DeactivateMultiAssetPlacementTool()
        {
            VerifyState(AssetInteractionTool.MultiAssetPlacement);

            // The token source is replaced before the old one is cancelled, so later generations
            // link to a fresh token while the running one is cancelled.
            CancellationTokenSource cancelOnExitSource = _cancelOnExitMultiPlacement;
            _cancelOnExitMultiPlacement = new CancellationTokenSource();
            cancelOnExitSource.Cancel();
            cancelOnExitSource.Dispose();
            // Blocks until GenerateAssetDistribution sets the event in its finally block, so no
            // generation still owns placeholders.
            _multiPlacementGenerationWait.WaitOne();
            
            using IEltadorApiScope apiScope = _instance.BeginApiScope();
            if (apiScope.TryGetInteractionApi(out IEltadorInteractionApi? interactionApi))
            {
                ClearPendingAssetDistributionPlaceholders();
                interactionApi.LeaveMultiAssetPlacementMode();
            }
        }

        /// <summary>
        /// Cancelled and replaced each time the multi-placement tool is left.
        /// </summary>
        private CancellationTokenSource _cancelOnExitMultiPlacement = new CancellationTokenSource();
        /// <summary>
        /// Starts signalled. It is reset at the start of each generation and set again in its
        /// finally block.
        /// </summary>
        private readonly ManualResetEvent _multiPlacementGenerationWait = new(true);
        
        /// <summary>
        /// Builds placeholders for a distribution. Cancelling either the caller's token or the tool
        /// exit stops it, and the state property tracks progress.
        /// </summary>
        public void GenerateAssetDistribution(IEnumerable<AssetPlacementDefinition> assetSet,
                                              MultiAssetPlacementDistributionType distribution,
                                              float density,
                                              bool randomRotation,
                                              CancellationToken cancellationToken = default)
        {
            // Reset before waiting for the lock, so a deactivation arriving now waits for this
            // generation.
            _multiPlacementGenerationWait.Reset();

            // Cancellation comes from either the caller or leaving the tool.
            CancellationTokenSource linkedToken = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _cancelOnExitMultiPlacement.Token);
            cancellationToken = linkedToken.Token;
            
            // This lock ensures that you can only generate one asset distribution at a time.
            lock (_lock)
            {
                try
                {
                    // Placeholders from the previous distribution are removed before new ones are
                    // generated.
                    ClearPendingAssetDistributionPlaceholders();
                    AssetDistributionState = AssetDistributionState.GenerateInProgress;

                    MultiAssetPlacementData generatedAssetDistribution = GenerateMultiAssetPlacementData();
                    Collection<PlacedAsset> placedAssets               = HandleAssetDistributionPlacement(generatedAssetDistribution, cancellationToken);
                    
                    _pendingAssetDistribution = placedAssets;
                    // An empty result gives state Empty, which still counts as a distribution that
                    // can be cleared.
                    AssetDistributionState    = placedAssets.Count > 0
                                                 ? AssetDistributionState.PendingPlacement
                                                 : AssetDistributionState.Empty;
                }
                catch (Exception e)
                {
                    // Cancellations are not logged. In every failure the state goes back to None
                    // and the exception reaches the caller.
                    if (e is not OperationCanceledException)
                        _logger.LogException(e);
                    AssetDistributionState = AssetDistributionState.None;
                    throw;
                }
                finally
                {
                    // The event is set even on failure, so DeactivateMultiAssetPlacementTool never
                    // waits forever.
                    linkedToken.Dispose();
                    _multiPlacementGenerationWait.Set();
                }
            }
            
            
            // Runs the renderer's distribution for the given set and returns its result together
            // with the pinned placeholder models it used.
            MultiAssetPlacementData GenerateMultiAssetPlacementData()
            {
                cancellationToken.ThrowIfCancellationRequested();
                
                using IEltadorApiScope apiScope = _instance.BeginApiScope();
                
                if (apiScope.TryGetInteractionApi(out IEltadorInteractionApi? interactionApi)
                    && apiScope.TryGetPlaceholderApi(out IEltadorPlaceholderApi? placeholderApi))
                {
                    // ToArray forces every placeholder model to be created and pinned before the
                    // world update. The pins are released by UnpinAllModels on confirm or discard.
                    var placeholderDefinitions = assetSet.Select(asset => (Asset: asset, Placeholder: GetPlaceholderAndPinIt(asset))).ToArray();
                    
                    RendererAssetInteractionHelper.UpdateWorld(_instance);

                    cancellationToken.ThrowIfCancellationRequested();
                    
                    // The renderer picks among these model ids. Each generated item's ModelId
                    // refers back to one of them.
                    var ids = placeholderDefinitions.Select(p => p.Placeholder.Id).ToArray();
                    // Note: The renderer call may take multiple seconds, depending on the number of items generated
                    var task = interactionApi.GenerateAssetDistributionAsync(distribution, ids, density, randomRotation)
                                             .WaitAsync(cancellationToken);
                    // Pins each model so it stays available until the distribution is confirmed or
                    // discarded.
                    PlaceholderModel GetPlaceholderAndPinIt(AssetPlacementDefinition asset)
                    {
                        PlaceholderModel placeholder = GetOrCreatePlaceholderModel(asset, placeholderApi);
                        placeholder.Pin();
                        return placeholder;
                    }
                    
                    // Blocks the calling thread until the renderer finishes or the token is
                    // cancelled.
                    return new MultiAssetPlacementData(task.GetAwaiter().GetResult(), placeholderDefinitions);
                }
                
                
                // Without the APIs, a failed result is returned, and
                // HandleAssetDistributionPlacement turns it into an EltadorRendererException.
                return new MultiAssetPlacementData(new AssetDistributionResult(EltadorResult.Fail, null, null), null);
            }
        }

        /// <summary>
        /// Adds the generated items as immutable placeholders in chunks of
        /// AssetDistributionChunkSize, updating the world after each chunk.
        /// </summary>
        private Collection<PlacedAsset> HandleAssetDistributionPlacement(MultiAssetPlacementData generatedAssetDistribution, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            
            var result = new Collection<PlacedAsset>();

            AssetDistributionResult distributionResult = generatedAssetDistribution.DistributionResult;
            // Any result other than success throws before any placeholder is added.
            if (distributionResult.EltadorResult != EltadorResult.Success)
                throw new EltadorRendererException(distributionResult.EltadorResult, "Failed to generate an asset distribution.");

            // Number of items already handed to GetNextDistributionChunk.
            var processedItemCount = 0;
            IEnumerable<AssetDistributionItem> currentSequence = GetNextDistributionChunk();
            try
            {
                // Stops at the first empty chunk. For example, 60 items give chunks of 25, 25 and
                // 10, then an empty one.
                while (currentSequence.Any())
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Each item's model id is matched to exactly one entry of AssetPlacementData.
                    // Single throws when there is no entry or more than one.
                    var placeholders = currentSequence.Select(item =>
                    {
                        // Entries in distributionResult.Items do not match the placeholder-definitions, so we find the matching pair
                        (AssetPlacementDefinition, PlaceholderModel placeholder) matchingDefinition =
                            generatedAssetDistribution.AssetPlacementData.Single(d => d.Item2.Id == item.ModelId);
                        AssetPlacementDefinition? originalDefinition = matchingDefinition.Item1;

                        return (matchingDefinition.placeholder, originalDefinition, item.Transformation);
                    });
                    // PlaceImmutablePlaceholders is an iterator, so the instances are only added
                    // when AddRange enumerates it.
                    IEnumerable<PlacedAsset> chunk = PlaceImmutablePlaceholders(placeholders);
                    result.AddRange(chunk);

                    // Update world once per item chunk
                    RendererAssetInteractionHelper.UpdateWorld(_instance);

                    currentSequence = GetNextDistributionChunk();
                }
            }
            catch (OperationCanceledException)
            {
                // On cancellation, the placeholders already added are removed before the exception
                // goes on.
                ClearAssetPlaceholders(result);
                throw;
            }

            return result;
            
            // Skip receives the count at the time of the call. Count() runs the chunk query once
            // to move the counter on before the chunk is returned.
            IEnumerable<AssetDistributionItem> GetNextDistributionChunk()
            {
                var chunk = distributionResult.Items.Skip(processedItemCount).Take(AssetDistributionChunkSize);
                processedItemCount += chunk.Count();
                return chunk;
            }
        }

        /// <summary>
        /// Number of distribution items added per world update.
        /// </summary>
        private const int AssetDistributionChunkSize = 25;

        /// <summary>
        /// Adds all instances in one call as Immutable placeholders, then yields one PlacedAsset
        /// per instance, in input order. Nothing runs until the result is enumerated.
        /// </summary>
        private IEnumerable<PlacedAsset> PlaceImmutablePlaceholders(IEnumerable<(PlaceholderModel Placeholder, AssetPlacementDefinition Definition, PlaceholderTransformation Transformation)> instances)
        {
            (PlaceholderModel instance, uint instanceId, PlaceholderTransformation transformation)[] instancesWithId
                = instances.Select(i => (i.Placeholder, GetPlaceholderInstanceId(), i.Transformation)).ToArray();

            // Ids are assigned first, so one bulk call can add all instances.
            _rendererAssetWorldState.AddPlaceholderInstances(instancesWithId, PlaceholderModelType.Immutable);
            
            // The original entries are zipped with their ids by position, so each PlacedAsset gets
            // the id its instance was added with.
            IEnumerable<((PlaceholderModel Placeholder, AssetPlacementDefinition Definition, PlaceholderTransformation Transformation) Assets, uint InstanceId)> iterator
                = instances.Zip(instancesWithId.Select(x => x.instanceId));
            foreach (((PlaceholderModel Placeholder, AssetPlacementDefinition Definition, PlaceholderTransformation Transformation) Assets, uint InstanceId) item in iterator)
            {
                (PlaceholderModel placeholder, AssetPlacementDefinition asset, PlaceholderTransformation transformation) = item.Assets;
                uint instanceId = item.InstanceId;
                
                // Built the same way as a single placement. Definition.Id holds the variant id.
                yield return new PlacedAsset
                {
                    Definition = new AssetDefinition
                    {
                        Id = asset.VariantId,
                        Name = asset.Name,
                        Outline = asset.Outline,
                    },
                    Source = asset.Source,
                    RendererInstanceId = new RendererInstanceId(placeholder.Id, instanceId, SceneEntityType.Placeholder),
                    PlaceholderTransformation = transformation,
                    Transformation = transformation.ToMatrix()
                };
            }
        }
        
        /// <summary>
        /// Runs the preview on a thread pool thread and holds _lock, so it cannot overlap a
        /// distribution generation or confirmation.
        /// </summary>
        public Task ActivateAssetPreviewAsync((Action OnStart, Action OnEnd) assetDataDownloadFeedbackHandling, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                try
                {
                    // this lock ensures, that only one asset is in preview at a time. The renderer only supports one active priority asset at a time
                    lock (_lock)
                    {
                        // Every pending distribution placeholder is previewed with its parametric
                        // options data.
                        _assetPreviewController.ActivateAssetPreview(
                            _pendingAssetDistribution.Select(op => (op.RendererInstanceId, op.ParametricOptionsData)),
                            assetDataDownloadFeedbackHandling, isParametric: true, cancellationToken);
                    }
                }
                catch (Exception e)
                {
                    // Other failures are logged and clear the preview. Cancellations pass straight
                    // through.
                    if (e is not OperationCanceledException)
                    {
                        _logger.LogException(e);
                        ClearPreviewedAssets();
                    }
                    throw;
                }
            });
        }

        public Task DeactivateAssetPreviewAsync()
        {
            // Runs on the thread pool like activation, but without taking _lock.
            return Task.Run(() => _assetPreviewController.DeactivateAssetPreview());
        }
        
        /// <summary>Transforms preview into placed</summary>
        public void ClearPreviewedAssets()
        {
            _assetPreviewController.ClearPreviewedAssets();
        }
        
        public void ConfirmPendingAssetDistributionPlacement()
        {
            // Only a distribution in PendingPlacement can be confirmed. Empty and None both throw.
            lock (_lock)
            {
                if (AssetDistributionState != AssetDistributionState.PendingPlacement)
                    throw new InvalidOperationException("No assets to confirm.");
                
                // Each placeholder is changed from Immutable to Normal and added to the pending
                // list, where it becomes an ordinary PlacedAsset.
                foreach (PlacedAsset pendingAsset in _pendingAssetDistribution!)
                {
                    // Mark default preview 
                    _rendererAssetWorldState.SetPlaceholderModelType(pendingAsset.RendererInstanceId, PlaceholderModelType.Normal);
                    _pendingChanges.Add(pendingAsset);
                }
                
                _pendingAssetDistribution = null;
                AssetDistributionState    = AssetDistributionState.None;
            }
            // Unpins the models pinned during generation. This runs after the lock is released.
            _rendererAssetWorldState.UnpinAllModels();
        }

        public void DiscardPendingAssetDistributionPlacement()
        {
            // Removes any generated placeholders, then releases the pins taken during generation.
            ClearPendingAssetDistributionPlaceholders();
            _rendererAssetWorldState.UnpinAllModels();
        }
        
        private void ClearPendingAssetDistributionPlaceholders()
        {
            lock (_lock)
            {
                // None has nothing to clear. GenerateInProgress throws. PendingPlacement and Empty
                // remove their placeholders and go back to None.
                switch (AssetDistributionState)
                {
                    // Nothing to do
                    case AssetDistributionState.None:
                        return;
                    
                    // Asset distribution was interrupted, leaving the renderer in regenerating state
                    case AssetDistributionState.GenerateInProgress:
                        throw new InvalidOperationException("An asset distribution is currently being generated.");
                    
                    // Cancel preview
                    default:
                    {
                        // A running preview is cleared before its placeholders are removed.
                        if (_assetPreviewController.IsPreviewActive)
                            ClearPreviewedAssets();
                        
                        ClearAssetPlaceholders(_pendingAssetDistribution!.ToArray());
                        _pendingAssetDistribution = null;
                        AssetDistributionState    = AssetDistributionState.None;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Removes distribution placeholders as Immutable instances inside one editing scope. An
        /// empty sequence does nothing.
        /// </summary>
        private void ClearAssetPlaceholders(IEnumerable<PlacedAsset> placedAssets)
        {
            if (!placedAssets.Any())
                return;

            using (_rendererAssetWorldState.BeginEditingScope())
            {
                foreach (PlacedAsset placedAsset in placedAssets)
                {
                    RemovePlaceholderFromRenderer(placedAsset.RendererInstanceId, PlaceholderModelType.Immutable);
                }
                    
                RendererAssetInteractionHelper.UpdateWorld(_instance);
            }
        }

        public void ClearSelectedArea()
        {
            using IEltadorApiScope apiScope = _instance.BeginApiScope();
            // Only clears the area drawn in the renderer. Generated placeholders are left alone.
            if (apiScope.TryGetInteractionApi(out IEltadorInteractionApi? interactionApi))
                    interactionApi.ClearMultiAssetPlacementSelectionArea();
        }
        
        #endregion

        #region Modify (Move, Rotate, Replace)
        
        /// <summary>True if <see cref="ActiveTool"/> is one of the modify tools or if an asset has been selected after a tool was active</summary>
        public bool IsTransformationToolActive => _isActivatingTransformationTool || IsTransformTool(ActiveTool) && _assetMouseState.SelectedEntities.Any();
        
        /// <summary>
        /// Set on Begin of a placeholder drag. TryCancelCurrentOperation and
        /// AssetDefinitionLateLoaded check it.
        /// </summary>
        private void OnTransformationStarted()
        {
            _isTransformationInProgress = true;
        }
        
        /// <summary>
        /// Runs the actions deferred during the drag once, then drops them.
        /// </summary>
        private void OnTransformationEnded()
        {
            _isTransformationInProgress = false;

            _postTransformAction?.Invoke();
            _postTransformAction = null;
        }
        
        /// <summary>
        /// Multicast delegate of placeholder rebuilds deferred while a drag was running.
        /// </summary>
        private Action? _postTransformAction;
        private bool _isTransformationInProgress;
        private bool _isActivatingTransformationTool;

        /// <summary>
        /// Rotation snap step sent to the renderer when snapping is on. 0 turns snapping off.
        /// </summary>
        private const float SnapIncrementDegrees = 45;
        
        /// <summary>
        /// Enables or disables the tool's rotation snapping feature
        /// </summary>
        public bool RotationSnapping
        {
            // The field changes only when the placeholder API accepts the call, so it matches what
            // the renderer was last told.
            get => _rotationSnapping;
            set
            {
                if (_rotationSnapping == value)
                    return;

                using IEltadorApiScope apiScope = _instance.BeginApiScope();
                if (apiScope.TryGetPlaceholderApi(out IEltadorPlaceholderApi? placeholderApi))
                {
                    placeholderApi.SetPlaceholderRotationSnapping(value ? SnapIncrementDegrees : 0);
                    _rotationSnapping = value;
                }
            }
        }
        
        private bool _rotationSnapping;
        
        /// <summary>
        /// Translation shown in the numeric fields, filled by UpdateTransformation from a renderer
        /// matrix decomposition.
        /// </summary>
        public vec3 AssetTranslation
        {
            get => _assetTranslation;
            private set => SetProperty(ref _assetTranslation, value);
        }

        public vec3 AssetRotation
        {
            get => _assetRotation;
            private set => SetProperty(ref _assetRotation, value);
        }

        /// <summary>
        /// Uniform scale shown in the fields. Only the x component of the decomposed scale is used.
        /// </summary>
        public float AssetScale
        {
            get => _assetScale;
            private set => SetProperty(ref _assetScale, value);
        }
        
        /// <summary>
        /// Swaps the chosen geometry or preview for an editable placeholder, removes the original
        /// from the renderer and makes the placeholder's operation the transformation base.
        /// </summary>
        private void CreateTransformationPlaceholder(RendererInstanceId asset, AssetPlacementDefinition placementDefinition)
        {
            // The original snapshot is taken only once per batch of edits. The pre-transformation
            // snapshot is taken again for every placeholder.
            _originalWorldState = _originalWorldState ?? _world.RootInstance;
            _preTransformationWorldState = _world.RootInstance;

            PlaceholderModel placeholderModel;

            using IEltadorApiScope apiScope = _instance.BeginApiScope();
            // Both APIs are required. Without them this throws EltadorNotStartedException before
            // anything is removed.
            if (apiScope.TryGetPlaceholderApi(out IEltadorPlaceholderApi? placeholderApi) && apiScope.TryGetWorldApi(out IEltadorWorldApi? worldApi))
                placeholderModel = GetOrCreatePlaceholderModel(placementDefinition, placeholderApi);
            else
                throw new EltadorNotStartedException();

            // Assigned in each branch below before CreatePlaceholderInstance reads it.
            dmat4 transformation;

            // Adds a Normal placeholder instance at the current transformation. Failures are
            // logged and rethrown.
            RendererInstanceId CreatePlaceholderInstance()
            {
                uint instanceId = GetPlaceholderInstanceId();
                try
                {
                    _rendererAssetWorldState.AddPlaceholderInstance(placeholderModel, instanceId, transformation.ToPlaceholderTransformation(), PlaceholderModelType.Normal);
                }
                catch (Exception e)
                {
                    _logger.LogException(e);
                    throw;
                }

                return new RendererInstanceId(placeholderModel.Id, instanceId, SceneEntityType.Placeholder);
            }
            
            // A preview id means the asset already has a pending operation, which is reused rather
            // than built from the static world.
            RendererInstanceId? previewId = _assetPreviewController.DeactivateAssetCustomisationPreview(asset);
            if (previewId != null)
            {
                RendererInstanceId id = previewId.Value;
                RendererInstanceId? placeholderId = null;
                
                // We need the entity path to add a new operation to the pending changes
                EntityPath? entityPath = null;
                
                // A geometry preview is removed from the renderer. Its entity path is kept when
                // RemoveAssetsFromRenderer finds it, and a missing entry is ignored.
                if (id.Type == SceneEntityType.Geometry)
                {
                    try
                    {
                        entityPath = RemoveAssetsFromRenderer([id]).Single().Path;
                    }
                    catch (KeyNotFoundException)
                    {
                    }

                    _rendererAssetWorldState.RemoveAssetInstance(id);
                    worldApi.RemoveModelInstance((int)id.ModelId, (int)id.InstanceId);
                }
                else
                {
                    // A preview that is already a placeholder serves as the transformation
                    // placeholder, so no new instance is created.
                    placeholderId = id;
                }

                // Looked up by the original id passed in, since the pending operation still refers
                // to it.
                IAssetOperation? existingOperation = GetPendingOperation(asset);
                switch (existingOperation)
                {
                    case PlacedAsset placedAsset:
                    {
                        transformation = placedAsset.Transformation;
                        
                        int index = _pendingChanges.IndexOf(placedAsset);
                        // The pending entry is replaced by a copy pointing at the placeholder, and
                        // that copy becomes the transformation base.
                        _transformationBaseOperation = _pendingChanges[index] = placedAsset with
                        {
                            RendererInstanceId = placeholderId ?? CreatePlaceholderInstance(),
                        };

                        // The variant switch follows the placement to the placeholder id.
                        if (_currentVariantSwitches.TryGetValue(asset, out var items))
                        {
                            var updated = (PlacedAsset)_pendingChanges[index];
                            _currentVariantSwitches[updated.RendererInstanceId] = (items.Item1, updated);
                            _currentVariantSwitches.Remove(asset);
                        }
                        break;
                    }
                    case RendererTransformOperation transformedAsset:
                    {
                        transformation = transformedAsset.Transformation;

                        int index = _pendingChanges.IndexOf(transformedAsset);
                        // The operation is marked as placeholder-backed. A missing entity path is
                        // taken from the removed geometry, so a commit can delete the renderer's
                        // copy.
                        _transformationBaseOperation = _pendingChanges[index] = transformedAsset with
                        {
                            RendererInstanceId = placeholderId ?? CreatePlaceholderInstance(),
                            WasPlaceholder = true,
                            // For assets which have been replaced, get a path from the world, so that we have a corresponding one to delete from the renderer if the transformation is committed
                            EntityPath = transformedAsset.EntityPath ?? entityPath!
                        };
                        break;
                    }
                    default:
                        // A preview without a pending operation throws InvalidOperationException.
                        throw new InvalidOperationException("Could not find an existing operation for previewed asset.");
                }
            }
            else
            {
                // Generate a placeholder from the static renderer world

                EntityPath path = _rendererWorldUpdater.RendererIdPathLookup[asset];
                // Static geometry: its transform and customisations come from the instance last
                // sent for its entity path.
                SentModelInstance instance = _rendererWorldUpdater.Instances[path];
                if (!_rendererAssetWorldState.TryGetAssetInstance((RendererInstanceId)instance, out var sentModelInstance))
                {
                    _logger.LogError("Failed to get asset transformation");
                    return;
                }
                transformation = sentModelInstance.Item2;
                
                // The placeholder is created before the geometry is removed, at the same
                // transform.
                var renderedInstanceId = CreatePlaceholderInstance();
                (EntityPath, ExportId) result = RemoveAssetsFromRenderer([asset]).Single();
                var (removedPath, groupId) = result;

                // This operation is not pending yet. AddOrUpdateTransformation adds it when the
                // first transformation ends, and ClearTransformationPlaceholder removes its
                // placeholder if that never happens.
                _transformationBaseOperation = new RendererTransformOperation
                {
                    RendererInstanceId = renderedInstanceId,
                    EntityPath = removedPath,
                    GroupId = groupId,
                    Transformation = transformation,
                    ParametricOptionsData = ((SentAssetModel)sentModelInstance.Item1.Model).Customizations,
                    WasPlaceholder = true,
                };
            } 

            RendererAssetInteractionHelper.UpdateWorld(_instance);
            
            // The placeholder is selected in place of the removed geometry, and the fields show
            // its transform.
            _assetMouseState.SelectEntity(_transformationBaseOperation.RendererInstanceId);
            
            UpdateTransformation(transformation);
        }

        /// <summary>
        /// Rebuilds the placeholder model once a definition arrives late. During a drag the rebuild
        /// waits until the drag ends, otherwise it is queued on the dispatcher.
        /// </summary>
        private void AssetPlacementDefinitionProvider_AssetDefinitionLateLoaded(object? sender, AssetPlacementDefinitionEventArgs e)
        {
            // Sometimes the renderer calls this code before _transformationBaseOperation is set, so we store the operation to recreate if the renderer is in regeneration and cannot call
            if (_isTransformationInProgress)
                _postTransformAction += () => UpdateTransformationPlaceholder(e.Definition);
            else
                _dispatcher.InvokeAsync(() => UpdateTransformationPlaceholder(e.Definition));
        }
        
        private void UpdateTransformationPlaceholder(AssetPlacementDefinition definition)
        {
            // Nothing to rebuild when no placeholder model uses this variant and source.
            if (!_rendererAssetWorldState.TryGetPlaceholderModel(new AssetModelKey(definition.VariantId, definition.Source), out PlaceholderModel placeholder))
                return;

            // Transform operations and the base operation that use this model, without duplicates
            // or nulls. Only these instances are recreated below.
            ISpatialOperation[] instances = 
            [               
                ..PendingChanges.OfType<RendererTransformOperation>().Concat<ISpatialOperation>([_transformationBaseOperation]).Distinct().Where(op => op is not null && op.RendererInstanceId.ModelId == placeholder.Id)
            ];
            
            using IEltadorApiScope apiScope = _instance.BeginApiScope();
            
            if (apiScope.TryGetPlaceholderApi(out IEltadorPlaceholderApi? placeholderApi))
            {
                // Edit mode is left before the model is removed, and entered again afterwards.
                bool wasEditing = IsTransformTool(ActiveTool);
                if (wasEditing)
                    placeholderApi.LeavePlaceholderEditMode();

                foreach (ISpatialOperation instance in instances)
                    placeholderApi.RemovePlaceholderInstance(placeholder.Id, instance.RendererInstanceId.InstanceId);
                // The model is recreated under the same id with the new definition's data. Its
                // instances return at their recorded transforms.
                placeholderApi.RemovePlaceholderModel(placeholder.Id);

                placeholderApi.CreatePlaceholderModel(placeholder.Id, definition.ToPlaceholderData());
                foreach (ISpatialOperation instance in instances)
                    placeholderApi.AddPlaceholderInstance(placeholder.Id, instance.RendererInstanceId.InstanceId, instance.Transformation.ToPlaceholderTransformation());

                RendererAssetInteractionHelper.UpdateWorld(_instance);

                if (wasEditing)
                {
                    // Single requires exactly one selected entity, and that entity is edited again
                    // with the current tool.
                    RendererInstanceId selection = _assetMouseState.SelectedEntities.Single();
                    placeholderApi.EnterPlaceholderEditMode(placeholder.Id, selection.InstanceId, ToolToPlaceholderEditKind(ActiveTool));
                }
            }
        }
        
        /// <summary>
        /// Ends placeholder editing and gets rid of the transformation placeholder once its target
        /// is removed or the selection is cleared.
        /// </summary>
        private void OnTransformedEntityDeselected()
        {
            // Renderer calls are skipped once the instance has stopped.
            if (!_instance.IsRunning)
                return;

            LeavePlaceholderEditMode();
            
            // We aren't transforming anything but we're still holding a placeholder, so get rid of it
            ClearTransformationPlaceholder();
        }
        
        /// <summary>
        /// Leaves placeholder edit mode when the placeholder API is available.
        /// </summary>
        private void LeavePlaceholderEditMode()
        {
            using IEltadorApiScope apiScope = _instance.BeginApiScope();
            if (apiScope.TryGetPlaceholderApi(out IEltadorPlaceholderApi? placeholderApi))
                placeholderApi.LeavePlaceholderEditMode();
        }
        
        /// <summary>
        /// Ends the current transformation. A recorded base operation goes back to being a
        /// customisation preview. An unrecorded one has its placeholder removed and the previous
        /// world restored.
        /// </summary>
        private void ClearTransformationPlaceholder()
        {
            // Restores the world from before the placeholder was created, in the renderer and in
            // the local tree.
            void SendUpdate()
            {
                _rendererWorldUpdater.TrySendDiffUpdate(_preTransformationWorldState!, _materials.CreateSnapshot(), forceAssetInstancePositionRefresh: true);
                _world.Set(_preTransformationWorldState!);
                _preTransformationWorldState = null;
            }
            
            // Kept for the cancel call below, because the field may be cleared first.
            ISpatialOperation? baseOperation = _transformationBaseOperation;
            // Without a pre-transformation snapshot, there is no world state to restore or preview
            // to rebuild.
            if (_preTransformationWorldState != null)
            {
                if (_transformationBaseOperation is not null)
                {
                    // A base operation in the pending list is turned back into a customisation
                    // preview under a new id. The snapshot is not restored, so the change stays
                    // visible.
                    int index = _pendingChanges.IndexOf(_transformationBaseOperation);
                    if (index >= 0)
                    {
                        // If the transformation base operation was selected, keep it selected even though its ID has to be changed
                        bool wasSelected = _assetMouseState.SelectedEntities.Contains(_transformationBaseOperation.RendererInstanceId);
                        
                        _preTransformationWorldState = null;
                        _transformationBaseOperation = null;
                        RendererInstanceId newId;
                        switch (_pendingChanges[index])
                        {
                            case RendererTransformOperation transform:
                                // The preview is activated for the placeholder, and the returned
                                // id replaces the operation's renderer id.
                                newId = (RendererInstanceId)_assetPreviewController.ActivateAssetCustomisationPreviews([transform.RendererInstanceId], [transform.ParametricOptionsData], default).First();
                                _pendingChanges[index] = transform with
                                {
                                    RendererInstanceId = newId
                                };
                                break;
                            case PlacedAsset placement:
                                newId = (RendererInstanceId)_assetPreviewController.ActivateAssetCustomisationPreviews([placement.RendererInstanceId], [placement.ParametricOptionsData], default).First();
                                _pendingChanges[index] = placement with
                                {
                                    RendererInstanceId = newId
                                };

                                // The variant switch follows the placement to the new preview id.
                                if (_currentVariantSwitches.TryGetValue(placement.RendererInstanceId, out var items))
                                {
                                    _currentVariantSwitches[newId] = (items.Item1, (PlacedAsset)_pendingChanges[index]);
                                    _currentVariantSwitches.Remove(placement.RendererInstanceId);
                                }
                                break;
                            default:
                                throw new InvalidOperationException();
                        }
                        
                        if (wasSelected)
                            _assetMouseState.SelectEntity(newId);
                    }
                    else
                    {
                        // The base operation never reached the pending list, so the world from
                        // before the placeholder is restored.
                        SendUpdate();
                    }
                }
                else
                {
                    SendUpdate();
                }
            }
            
            // A drag still running is cancelled at the base operation's stored transform.
            if (_isTransformationInProgress)
            {
                using IEltadorApiScope apiScope = _instance.BeginApiScope();
                if (!apiScope.TryGetPlaceholderApi(out IEltadorPlaceholderApi? placeholderApi))
                    return;
                placeholderApi.CancelCurrentPlaceholderTransformation(baseOperation!.Transformation.ToFloatMat4());
            }

            // A base operation still set and not pending only owns a placeholder, which is
            // removed. The geometry at its entity path is selected again if the placeholder was
            // selected.
            if (_transformationBaseOperation is not null && !_pendingChanges.Contains(_transformationBaseOperation))
            {
                bool wasSelected = _assetMouseState.SelectedEntities.Contains(_transformationBaseOperation.RendererInstanceId);
                ISpatialOperation renderInstance = _transformationBaseOperation;
                _transformationBaseOperation = null;

                RemovePlaceholderFromRenderer(renderInstance.RendererInstanceId);
                RendererAssetInteractionHelper.UpdateWorld(_instance);
                
                if (wasSelected && renderInstance is RendererTransformOperation rendererTrans
                    && _rendererWorldUpdater.Instances.TryGetValue(rendererTrans.EntityPath, out SentModelInstance? instance))
                {
                    _assetMouseState.SelectEntity((RendererInstanceId)instance);
                }
            }
            
            // Deferred rebuilds run, and the base operation is cleared for the next
            // transformation.
            OnTransformationEnded();
            _transformationBaseOperation = null;
        }
        
        /// <exception cref="EltadorNotStartedException">Thrown if Eltador is not started</exception>
        public void ActivateTransformationTool(AssetInteractionTool tool, RendererInstanceId? selectedAsset = null, AssetPlacementDefinition? placementDefinition = null)
        {
            // Re-activating the same tool on the same target does nothing. A different tool is
            // switched to first.
            if (tool != ActiveTool)
                SwitchTool(tool);
            else if (_transformationBaseOperation is not null && selectedAsset == _transformationBaseOperation.RendererInstanceId)
                return;
            
            // Without a target, only the tool changes. Re-entrant calls during activation return
            // here.
            if (selectedAsset is null || _isActivatingTransformationTool)
                return;
            
            // Prevents OnSelectedEntitiesChanged from ending the transformation while the
            // selection changes here. IsTransformationToolActive also reports true during this
            // time.
            _isActivatingTransformationTool = true;

            try
            {
                // A different target ends the previous transformation before a new placeholder is
                // created.
                if (selectedAsset != _transformationBaseOperation?.RendererInstanceId)
                    ClearTransformationPlaceholder();

                // Geometry needs a new placeholder. A placeholder target must belong to a pending
                // spatial operation, or the base operation it already is.
                if (selectedAsset.Value.Type == SceneEntityType.Geometry)
                {
                    CreateTransformationPlaceholder(selectedAsset.Value, placementDefinition);
                }
                else
                {
                    _transformationBaseOperation ??= PendingChanges.OfType<ISpatialOperation>().FirstOrDefault(op => op.RendererInstanceId == selectedAsset.Value);
                    
                    if (_transformationBaseOperation is null)
                    {
                        _logger.LogWarning($"Failed to activate {tool}: the target is an unrecognised placeholder.");
                        return;
                    }
                }

                _assetMouseState.SelectEntity(_transformationBaseOperation.RendererInstanceId);

                using IEltadorApiScope apiScope = _instance.BeginApiScope();
                if (apiScope.TryGetPlaceholderApi(out IEltadorPlaceholderApi? placeholderApi))
                {
                    // Edit mode is left and the world updated before the status handler is
                    // attached and edit mode is entered on the base placeholder with the tool's
                    // edit kind.
                    placeholderApi.LeavePlaceholderEditMode();
                    RendererAssetInteractionHelper.UpdateWorld(_instance);
                    _assetLibraryModeController.PlaceholderTransformationStatusChanged += OnPlaceholderTransformationStatusChanged;
                    placeholderApi.EnterPlaceholderEditMode(_transformationBaseOperation.RendererInstanceId.ModelId, _transformationBaseOperation.RendererInstanceId.InstanceId, ToolToPlaceholderEditKind(tool));
                }
            }
            finally
            {
                _isActivatingTransformationTool = false;
            }
        }
        
        /// <summary>
        /// Tracks drags of the edited placeholder. Begin sets the in-progress flag, Cancel restores
        /// the fields, End records the renderer's final transform.
        /// </summary>
        private void OnPlaceholderTransformationStatusChanged(object? sender, PlaceholderTransformationStatusChangedEventArgs e)
        {
            // Status events are only expected while a base operation exists. Otherwise this
            // throws.
            if (_transformationBaseOperation is null)
                throw new InvalidOperationException("Transformation base operation does not exist.");
            
            switch (e.Operation)
            {
                case PlaceholderTransformationOperationChange.Begin:
                    OnTransformationStarted();
                    break;
                case PlaceholderTransformationOperationChange.Cancel:
                    // The fields return to the stored transform, because the renderer discarded
                    // the drag.
                    UpdateInputFields(_transformationBaseOperation.Transformation);
                    OnTransformationEnded();
                    break;
                case PlaceholderTransformationOperationChange.End:
                    using (IEltadorApiScope apiScope = _instance.BeginApiScope())
                    {
                        if (apiScope.TryGetPlaceholderApi(out IEltadorPlaceholderApi? placeholderApi))
                        {
                            var id = e.RendererInstanceId;
                            // Reads the final matrix from the renderer, records it as a pending
                            // change and shows it in the fields.
                            placeholderApi.GetPlaceholderTransformation(id.ModelId, id.InstanceId, out mat4 transformation);
                            AddOrUpdateTransformation(transformation);
                            UpdateInputFields(transformation.ToDoubleMat4());
                        }
                    }

                    OnTransformationEnded();
                    break;
            }
        }

        /// <summary>
        /// Applies values typed into the numeric fields to the edited placeholder and records them
        /// as a pending transformation.
        /// </summary>
        public void UpdateSelectedAssetTransformation(vec3 assetTranslation, vec3 assetRotation, vec3 assetScale)
        {
            // Returns when the fields were updated from the renderer, which prevents a feedback
            // loop.
            if (_updatingTransformationFromRenderer)
                return;

            if (_transformationBaseOperation is null)
                throw new InvalidOperationException("Transformation base operation does not exist.");

            RendererInstanceId asset = _transformationBaseOperation.RendererInstanceId;

            // The matrix is composed by the renderer from the field values and throws on failure.
            mat4 transformation = ComposeTransformationMatrix(assetTranslation, assetRotation, assetScale);

            if (!_rendererAssetWorldState.TryGetPlaceholderModel(asset, out PlaceholderModel placeholderModel))
                throw new InvalidOperationException($"Placeholder for model id: {asset.ModelId}, instance id: {asset.InstanceId} not found.");

            // Recorded before the renderer update, so the pending list holds the new transform
            // even if the update fails.
            AddOrUpdateTransformation(transformation);
            
            using (IEltadorApiScope apiScope = _instance.BeginApiScope())
            {
                if (apiScope.TryGetPlaceholderApi(out IEltadorPlaceholderApi? placeholderApi))
                {
                    // The model is pinned while its instance is updated outside edit mode and
                    // unpinned afterwards.
                    placeholderModel.Pin();
                    placeholderApi.LeavePlaceholderEditMode(); // Prevent assertion caused by removing currently edited object

                    dmat4 doubleTransformation = transformation.ToDoubleMat4();
                    _rendererAssetWorldState.UpdatePlaceholderInstance(placeholderModel, asset.InstanceId, doubleTransformation.ToPlaceholderTransformation());
                    
                    placeholderModel.Unpin();
                }

                RendererAssetInteractionHelper.UpdateWorld(_instance);

                // Edit mode is re-entered on the same instance with the current tool's edit kind.
                placeholderApi.EnterPlaceholderEditMode(asset.ModelId, asset.InstanceId, ToolToPlaceholderEditKind(ActiveTool));
            }
            
            _assetMouseState.ClearHoveredEntities();
            _assetMouseState.ReapplyVisualEffects();
        }

        /// <summary>
        /// Stores a new transform on the base operation, replacing its pending entry or adding it
        /// for the first time. The pre-transformation snapshot is cleared so the change is kept.
        /// </summary>
        private void AddOrUpdateTransformation(mat4 transformation)
        {
            var doubleTransformation = transformation.ToDoubleMat4();
            // IndexOf finds the entry by value equality. -1 means the operation was never
            // recorded.
            int existingIndex = _pendingChanges.IndexOf(_transformationBaseOperation);
            if (existingIndex != -1)
            {
                // Only transform operations and placements are updated. Any other operation type
                // throws NotImplementedException.
                _transformationBaseOperation = _pendingChanges[existingIndex] switch
                {
                    RendererTransformOperation transformedAsset => transformedAsset with
                    {
                        Transformation = doubleTransformation,
                    },
                    PlacedAsset placedAsset => placedAsset with
                    {
                        Transformation = doubleTransformation,
                    },
                    _ => throw new NotImplementedException(),
                };
                
                _pendingChanges[existingIndex] = (IAssetOperation)_transformationBaseOperation;
            }
            else
            {
                // An unrecorded base operation must be a RendererTransformOperation, as created
                // for static geometry. The cast fails otherwise.
                _transformationBaseOperation = ((RendererTransformOperation)_transformationBaseOperation) with
                {
                    Transformation = doubleTransformation,
                };
                
                _pendingChanges.Add(_transformationBaseOperation);
            }
            
            // With the change recorded, ClearTransformationPlaceholder no longer restores the
            // world from before the placeholder.
            _preTransformationWorldState = null;
        }

        /// <summary>
        /// Leaves edit mode, detaches the status handler and, while Eltador runs, clears the
        /// transformation placeholder.
        /// </summary>
        private void EndTransformationMode()
        {
            using IEltadorApiScope apiScope = _instance.BeginApiScope();
            if (apiScope.TryGetPlaceholderApi(out IEltadorPlaceholderApi? placeholderApi))
                placeholderApi.LeavePlaceholderEditMode();
            
            // The status handler is detached even when the instance has stopped.
            _assetLibraryModeController.PlaceholderTransformationStatusChanged -= OnPlaceholderTransformationStatusChanged;

            if (!_instance.IsRunning)
                return;

            // If we still have an intermediate placeholder, the operation being transformed did not get committed and the operation needs to be reverted
            ClearTransformationPlaceholder();

            // Called after the placeholder has been cleared, so the renderer picks up the restored
            // or previewed state.
            RendererAssetInteractionHelper.UpdateWorld(_instance);
        }
        
        /// <summary>
        /// Splits a matrix into the field values through the renderer. The values stay unchanged
        /// when the interaction API is missing.
        /// </summary>
        private void UpdateTransformation(dmat4 transformation)
        {
            using IEltadorApiScope apiScope = _instance.BeginApiScope();
            if (apiScope.TryGetInteractionApi(out IEltadorInteractionApi? interactionApi))
            {
                interactionApi.DecomposeTransformationMatrix(transformation.ToFloatMat4(), out vec3 translation, out vec3 rotation, out vec3 scale);
                AssetTranslation = translation;
                AssetRotation = rotation;
                // Only the x scale is shown. For example, a decomposed scale of (2, 2, 2) shows as
                // 2.
                AssetScale = scale.x;
            }
        }
        
        public mat4 ComposeTransformationMatrix(vec3 translation, vec3 rotation, vec3 scale)
        {
            using IEltadorApiScope apiScope = _instance.BeginApiScope();
            // Throws EltadorRendererException on a renderer failure and EltadorNotStartedException
            // without the API.
            if (apiScope.TryGetInteractionApi(out IEltadorInteractionApi? interactionApi))
            {
                EltadorResult result = interactionApi.ComposeTransformationMatrix(translation, rotation, scale, out mat4 matrix);
                if (result != EltadorResult.Success)
                {
                    throw new EltadorRendererException(result, "Failed to compose matrix");
                }
                return matrix;
            }
            throw new EltadorNotStartedException();
        }

        /// <summary>
        /// Resets the fields to the identity values and notifies listeners without writing back to
        /// any placeholder.
        /// </summary>
        public void SetNumericInputFieldsDefaultValues()
        {
            AssetTranslation = new vec3(0, 0, 0);
            AssetRotation = new vec3(0, 0, 0);
            AssetScale = 1f;
            // Set only around the event, so handlers that call UpdateSelectedAssetTransformation
            // do not write to the renderer.
            _updatingTransformationFromRenderer = true;
            
            try
            {
                InputFieldsUpdated?.Invoke(this, EventArgs.Empty);
            }
            finally
            {
                _updatingTransformationFromRenderer = false;
            } 
        }
        
        /// <summary>
        /// Maps each transform tool to the renderer's edit kind. Replace maps to Scaling. Any other
        /// tool throws ArgumentException.
        /// </summary>
        private static PlaceholderEditKind ToolToPlaceholderEditKind(AssetInteractionTool tool) =>
            tool switch
            {
                AssetInteractionTool.Move => PlaceholderEditKind.Translation,
                AssetInteractionTool.Rotate => PlaceholderEditKind.Rotation,
                AssetInteractionTool.Replace => PlaceholderEditKind.Scaling,
                _ => throw new ArgumentException(nameof(tool)),
            };
        
        /// <summary>
        /// Backing fields for the numeric input properties. Scale starts at 1.
        /// </summary>
        private          vec3                 _assetTranslation;
        private          vec3                 _assetRotation;
        private          float                _assetScale = 1f;
        #endregion
    }
}
