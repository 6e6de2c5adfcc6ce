/*
 * Keeps the renderer's world in step with exported model trees, materials, lights, sounds, assets
 * and RPC replacements, sending only the differences between successive trees. The public send
 * methods pass through a deferral check and a live-updates check before UpdateWorld. UpdateWorld
 * opens an API scope, takes the world update lock and brackets all renderer calls between
 * BeginUpdateWorld and EndUpdateWorld. Inside that bracket, SendMaterials reconciles materials,
 * then TrySendGeometry diffs the new root against the last one, removes stale entities and sends
 * added ones. Many dictionaries map entity paths and configurations to renderer ids, so the same
 * instance or model can be found again for removal or reuse. Clear empties them all whenever the
 * renderer world is cleared.
 */
using System.Globalization;
using System.Numerics;
using System.Text;
using Eltador.ViewModels.Assets;
using Eltador.ViewModels.Assets.Customization;
using Eltador.ViewModels.AssetsModernApi;
using Eltador.ViewModels.WorldTransfer;
using Eltador.BasicTypes;
using Eltador.Cad;
using Eltador.Cad.Assets;
using Eltador.Cad.ExportedWorld;
using Eltador.Cad.Materials;
using Eltador.EltadorSettings;
using Eltador.EltadorSettings.Setting;
using Eltador.ExtensionMethods;
using Eltador.FileFormats;
using Eltador.FileFormats.AssetFormat.Serialization;
using Eltador.FileSystem;
using Eltador.Materials;
using Eltador.Renderer;
using Eltador.Renderer.RendererUtils;
using Eltador.RendererApi;
using Eltador.RendererApi.DataModel;
using static Eltador.RendererApi.EltadorAPI;
using Eltador.ViewModels.Materials;
using Eltador.ViewModels.ViewManagement;
using Eltador.ViewModels.RendererAssetLibrary;
using Eltador.WorldExport;
using Eltador.WorldTransfer;
using GlmSharp;
using MaterialParameter = Eltador.RendererApi.MaterialParameter;
using MaterialAddedEventArgs = Eltador.RendererApi.MaterialAddedEventArgs;

namespace Eltador.ViewModels.Renderer;

/// <summary>
/// Owns the renderer-side bookkeeping for one world and exposes change notification for
/// IsUpdateInProgress through ObservableObject.
/// </summary>
public sealed class RendererWorldUpdater : ObservableObject, IRendererWorldUpdater
{
    /// <summary>
    /// Maps an asset model's renderer model id to the renderer material ids created for it, so
    /// those materials can be removed together with the model.
    /// </summary>
    private readonly Dictionary<int, int[]> _assetMaterials = new Dictionary<int, int[]>();

    /// <summary>
    /// Asset instances whose data could not be sent, keyed by entity path; ResendFailedAssetExports
    /// retries those whose source matches a changed library source.
    /// </summary>
    private readonly Dictionary<EntityPath, FailedAssetExport> _failedAssetExports =
        new Dictionary<EntityPath, FailedAssetExport>();

    private readonly IEltadorInstance _eltador;

    private readonly ILiveUpdatesState _liveUpdatesState;

    private readonly IEltadorMaterialCollection _materialCollection;
    private readonly RendererMaterialConverter _rendererMaterialConverter;
    private readonly IBumpMapTypeDetector _bumpMapTypeDetector;
    private readonly EltadorViewIdManager _eltadorViewIdManager;

    /// <summary>
    /// Geometry models already created in the renderer, keyed by definition plus materials, family
    /// class and mirroring, so identical configurations share one renderer model.
    /// </summary>
    private readonly Dictionary<ConfiguredModelDefinition, SentModel> _sentModels =
        new Dictionary<ConfiguredModelDefinition, SentModel>();

    /// <summary>
    /// The renderer instance sent for each entity path; used for removal on later diffs and for
    /// finding all instances of a model.
    /// </summary>
    private readonly Dictionary<EntityPath, SentModelInstance> _instances =
        new Dictionary<EntityPath, SentModelInstance>();

    /// <summary>
    /// Reverse lookup from renderer instance id to entity path; kept in step with _instances by
    /// StoreEntityPathInstance and RemoveInstanceFromCache.
    /// </summary>
    private readonly Dictionary<RendererInstanceId, EntityPath> _entityIdPaths =
        new Dictionary<RendererInstanceId, EntityPath>();

    /// <summary>
    /// Group id of each stored instance path, written only when a group id is supplied.
    /// </summary>
    private readonly Dictionary<EntityPath, ExportId> _entityPathGroupMembershipIds =
        new Dictionary<EntityPath, ExportId>();

    /// <summary>
    /// Every material known to the updater, including asset materials and materials brought in by
    /// external document geometry; SendMaterials compares incoming materials against it.
    /// </summary>
    private readonly Dictionary<ExportId, WorldGraphMaterial> _materials =
        new Dictionary<ExportId, WorldGraphMaterial>();

    /// <summary>
    /// Lights sent to the renderer, with their parameters and front material, so that a colour
    /// change of that material can resend the light.
    /// </summary>
    private readonly Dictionary<EntityPath, ActiveLight> _lights = new Dictionary<EntityPath, ActiveLight>();

    /// <summary>
    /// Renderer sound source id per entity path.
    /// </summary>
    private readonly Dictionary<EntityPath, int> _sounds = new Dictionary<EntityPath, int>();

    /// <summary>
    /// External document geometry used by each entity path; with the use counts below it decides
    /// when that geometry's materials may be dropped.
    /// </summary>
    private readonly Dictionary<EntityPath, ExportedGeometryFromExternalDocument> _externalDocumentGeometries =
        new Dictionary<EntityPath, ExportedGeometryFromExternalDocument>();

    /// <summary>
    /// Material ids contributed by external document geometry; SendMaterials never removes these,
    /// because they are absent from the exported material set.
    /// </summary>
    private readonly HashSet<ExportId> _externalDocumentMaterialIds = new HashSet<ExportId>();

    /// <summary>
    /// Number of entity paths currently using each external document geometry. A geometry's entry
    /// is removed when its count drops to zero.
    /// </summary>
    private readonly Dictionary<ExportedGeometryFromExternalDocument, int> _externalDocumentGeometryUseCounts =
        new Dictionary<ExportedGeometryFromExternalDocument, int>();

    /// <summary>
    /// The tree sent last; GetDifferenceFromLastRoot diffs against it, and it is null after Clear
    /// so the next diff treats everything as added.
    /// </summary>
    private ExportedModelInstance _root;

    private readonly SmoothedMeshGenerator _smoothedMeshGenerator;

    private readonly ILogger _logger;

    private readonly IesLightCache _iesLightCache;
    private readonly IAssetComponentResolver _assetComponentResolver;
    private readonly IAssetRendererDataProvider _assetRendererDataProvider;
    private readonly IRendererAssetWorldState _rendererAssetWorldState;
    private readonly AssetLoader _assetLoader;
    private readonly IAssetLibrarySourceState _assetLibrarySourceState;
    private readonly Dictionary<ExportedRpc, SentModel> _sentRpcs = new Dictionary<ExportedRpc, SentModel>();
    private readonly RpcParser _rpcParser;
    private readonly IRpcReplacementProvider _rpcReplacementProvider;
    private readonly ISettingsDataProvider _settingsDataProvider;
    private readonly IRendererNativeMassingsWorldState _rendererNativeMassingWorldState;

    private readonly IFileSystemProvider _fileSystemProvider;
    private readonly IFavoriteViewSyncer _favoriteViewSyncer;

    /// <summary>
    /// Retry of the last diff update that arrived while live updates were off; only the latest one
    /// is kept, and any completed update clears it.
    /// </summary>
    private Func<bool> _pendingDiffUpdate;
    /// <summary>
    /// Non-null while a DeferUpdates scope is open; sends are queued in it instead of going to the
    /// renderer.
    /// </summary>
    private DeferUpdatesScope _deferredUpdatesScope;

    public event EventHandler<WorldTransferEventArgs> UpdateStarted;

    public event EventHandler<WorldTransferEventArgs> UpdateComplete;

    public event EventHandler<WorldTransferEventArgs> SendingGeometry;

    public event EventHandler<AssetDownloadFailedEventArgs> AssetDownloadFailed;

    public event EventHandler<WorldTransferEventArgs> InitialUpdateCompleted;

    public IReadOnlyDictionary<EntityPath, SentModelInstance> Instances => _instances;

    public IReadOnlyDictionary<RendererInstanceId, EntityPath> RendererIdPathLookup => _entityIdPaths;

    public IReadOnlyDictionary<EntityPath, ExportId> EntityPathGroupMembershipIds => _entityPathGroupMembershipIds;

    private bool _isUpdateInProgress;

    /// <summary>
    /// Last section plane handed to the renderer settings, or null when none is applied.
    /// </summary>
    private GlmSharp.dvec4? _appliedSectionPlane;


    public bool IsUpdateInProgress
    {
        get => _isUpdateInProgress;
        set => SetProperty(ref _isUpdateInProgress, value);
    }
    
    public RendererWorldUpdater(
        IEltadorInstance eltador,
        ILiveUpdatesState liveUpdatesState,
        IEltadorMaterialCollection materialCollection,
        RendererMaterialConverter rendererMaterialConverter,
        IBumpMapTypeDetector bumpMapTypeDetector,
        EltadorViewIdManager eltadorViewIdManager,
        SmoothedMeshGenerator smoothedMeshGenerator,
        ILogger logger,
        IesLightCache iesLightCache,
        RpcParser rpcParser,
        IRpcReplacementProvider rpcReplacementProvider,
        IAssetComponentResolver assetComponentResolver,
        IAssetRendererDataProvider assetRendererDataProvider,
        IRendererAssetWorldState rendererAssetWorldState,
        AssetLoader assetLoader,
        IAssetLibrarySourceState assetLibrarySourceState,
        Eltador.EltadorSettings.ISettingsDataProvider settingsDataProvider,
        ICadEnvironment cadEnvironment,
        IRendererNativeMassingsWorldState rendererNativeMassingWorldState,
        IFileSystemProvider fileSystemProvider,
        IFavoriteViewSyncer favoriteViewSyncer)
    {
        _eltador = eltador;
        _liveUpdatesState = liveUpdatesState;
        _materialCollection = materialCollection;
        _rendererMaterialConverter = rendererMaterialConverter;
        _bumpMapTypeDetector = bumpMapTypeDetector;
        _eltadorViewIdManager = eltadorViewIdManager;
        _smoothedMeshGenerator = smoothedMeshGenerator;
        _logger = logger;
        _iesLightCache = iesLightCache;
        _rpcParser = rpcParser;
        _rpcReplacementProvider = rpcReplacementProvider;
        _assetComponentResolver = assetComponentResolver;
        _assetRendererDataProvider = assetRendererDataProvider;
        _rendererAssetWorldState = rendererAssetWorldState;
        _assetLoader = assetLoader;
        _assetLibrarySourceState = assetLibrarySourceState;
        _settingsDataProvider = settingsDataProvider;
        _rendererNativeMassingWorldState = rendererNativeMassingWorldState;
        _fileSystemProvider = fileSystemProvider;
        _favoriteViewSyncer = favoriteViewSyncer;
        // When live updates are switched back on, the stored pending diff is replayed. Any
        // property change while live updates are enabled triggers the replay, but it does nothing
        // once the pending update has been cleared.
        _liveUpdatesState.PropertyChanged += (sender, args) =>
        {
            if (!_liveUpdatesState.LiveUpdatesEnabled)
            {
                return;
            }

            ReenableLiveUpdates();
        };
        _assetLibrarySourceState.LibrarySourceConfigurationChanged += OnAssetLibrarySourceConfigurationChanged;

        // Material selection changes are handled only when the host is Archicad; elsewhere the
        // subscription is never made.
        if (cadEnvironment.HostCad == HostCad.Archicad)
        {
            _settingsDataProvider.CurrentSettingsData.SettingChanged += OnSettingChanged;
        }
    }

    /// <summary>
    /// Resends assets from a source whose library configuration changed, then retries failed
    /// exports from that source; nothing happens while live updates are off or the renderer is not
    /// running.
    /// </summary>
    private void OnAssetLibrarySourceConfigurationChanged(object sender, AssetSourceEventArgs e)
    {
        if (!_liveUpdatesState.LiveUpdatesEnabled || !_eltador.IsRunning)
        {
            return;
        }

        // Sent assets of the changed source are reloaded so they pick up data from the new
        // configuration.
        IEnumerable<AssetModelKey> sentAssets = _rendererAssetWorldState.GetSentAssetsIdsForSourceType(e.AssetSource);

        if (sentAssets.Any())
        {
            UpdateAssets(sentAssets, e.AssetSource);
        }

        // Runs even when no sent assets matched, since failed exports have no sent model to match.
        ResendFailedAssetExports(e.AssetSource);
    }

    /// <summary>
    /// A change of the material selection setting can switch materials between their main and
    /// alternative form, so every known material is resent in a world update of its own.
    /// </summary>
    private void OnSettingChanged(object sender, SettingChangedEventArgs e)
    {
        if (e.SettingType == typeof(Eltador.EltadorSettings.Setting.MaterialSelection))
        {
            using IEltadorApiScope scope = _eltador.BeginApiScope();
            if (scope.TryGetWorldApi(out IEltadorWorldApi worldApi))
            {
                ResendAllMaterials(worldApi);
            }
        }
    }

    /// <summary>
    /// ChangeMaterial skips ids that the material collection does not hold, so only materials the
    /// renderer already knows are resent.
    /// </summary>
    private void ResendAllMaterials(IEltadorWorldApi worldApi)
    {
        lock (RendererLocks.WorldUpdateLock)
        {
            worldApi.BeginUpdateWorld();
            foreach ((ExportId id, WorldGraphMaterial material) in _materials)
            {
                ChangeMaterial(worldApi, id, material);
            }

            worldApi.UpdateWorld();
            worldApi.EndUpdateWorld();
        }
    }

    /// <summary>
    /// Full replacement of the world; returns false when the call was deferred or the renderer
    /// world API could not be obtained.
    /// </summary>
    public bool TrySendNewModel(
        ExportedModelInstance root,
        IDictionary<ExportId, WorldGraphMaterial> materials)
    {
        if (DeferUpdate(root, materials, true))
        {
            return false;
        }

        return UpdateWorld(root, materials, true);
    }

    /// <summary>
    /// Incremental update: returns false when deferred, the result of UpdateWorld when sent, and
    /// true when stored as pending because live updates are off.
    /// </summary>
    public bool TrySendDiffUpdate(
        ExportedModelInstance root,
        IDictionary<ExportId, WorldGraphMaterial> materials,
        bool forceUpdate,
        IEnumerable<EntityPath> ignoredModels = null)
    {
        if (DeferUpdate(root, materials, false))
        {
            return false;
        }

        // forceUpdate bypasses the live updates switch; deferred replays pass true so they are
        // always sent once the scope closes.
        if (forceUpdate || _liveUpdatesState.LiveUpdatesEnabled)
        {
            try
            {
                return UpdateWorld(root, materials, false, ignoredModels);
            }
            finally
            {
                _pendingDiffUpdate = null;
            }
        }

        // The caller's material dictionary is copied because the pending closure may run much
        // later, after the caller has changed it.
        Dictionary<ExportId, WorldGraphMaterial> materialsCopy =
            new Dictionary<ExportId, WorldGraphMaterial>(materials);
        _pendingDiffUpdate = () => TrySendDiffUpdate(root, materialsCopy, false, ignoredModels);
        return true;
    }

    /// <summary>
    /// Nested calls get the same scope object, so the first Dispose ends deferral for every holder
    /// and replays the queue.
    /// </summary>
    public IDisposable DeferUpdates()
    {
        return _deferredUpdatesScope ?? (_deferredUpdatesScope = new DeferUpdatesScope(this));
    }

    /// <summary>
    /// Invoked from the live updates property handler; the replayed call goes through
    /// TrySendDiffUpdate again and clears _pendingDiffUpdate when it sends.
    /// </summary>
    private void ReenableLiveUpdates()
    {
        _pendingDiffUpdate?.Invoke();
    }

    /// <summary>
    /// Queues the update in the open scope and reports whether a scope existed; with no scope
    /// nothing is queued and false is returned.
    /// </summary>
    private bool DeferUpdate(ExportedModelInstance root, IDictionary<ExportId, WorldGraphMaterial> materials,
        bool isFullUpdate)
    {
        _deferredUpdatesScope?.DeferUpdate(root, materials, isFullUpdate);
        return _deferredUpdatesScope != null;
    }

    /// <summary>
    /// Resolves each key to its sent model, drops keys with no sent model, and reloads the rest in
    /// one world update.
    /// </summary>
    public void UpdateAssets(IEnumerable<AssetModelKey> keys, AssetSourceType assetSourceType)
    {
        UpdateAssetsShared(keys.Select(key =>
        {
            _rendererAssetWorldState.TryGetModel(key, out SentAssetModel model);
            return model;
        }).Where(m => m != null).ToArray());
    }

    /// <summary>
    /// Collects every sent model of each asset id for the given source and reloads them together.
    /// </summary>
    public void UpdateAssets(IEnumerable<Guid> assetIds, AssetSourceType assetSourceType)
    {
        UpdateAssetsShared(assetIds.SelectMany(id =>
        {
            _rendererAssetWorldState.TryGetModels(id, assetSourceType, out ICollection<SentAssetModel> models);
            return models;
        }).ToArray());
    }

    /// <summary>
    /// Same sequence as UpdateWorld, but with a caller-supplied world API and without the update
    /// events, the progress flag or the pending-update reset.
    /// </summary>
    public void Export(
        ExportedModelInstance root,
        IDictionary<ExportId, WorldGraphMaterial> materials,
        IEltadorWorldApi worldApi,
        bool clearWorld)
    {
        lock (RendererLocks.WorldUpdateLock)
        {
            worldApi.BeginUpdateWorld();

            if (clearWorld)
            {
                worldApi.ClearWorld();
                Clear();
                _materialCollection.SendDefaultMaterials(worldApi);
            }

            SendMaterials(materials, worldApi);
            TrySendGeometryAndNewlyUsedMaterials(root, worldApi, clearWorld);
            _favoriteViewSyncer.SendToEltador();
            worldApi.UpdateWorld();
            worldApi.EndUpdateWorld();
        }
    }
    
    /// <summary>
    /// The plane is stored only after the settings API was obtained, so GetAppliedSectionPlane
    /// keeps the previous value when the renderer is unavailable.
    /// </summary>
    public void ApplySectionPlane(GlmSharp.dvec4? sectionPlane)
    {
        using IEltadorApiScope scope = _eltador.BeginApiScope();
        if (!scope.TryGetSettingsApi(out IEltadorSettingsApi settingsApi))
        {
            return;
        }

        _appliedSectionPlane = sectionPlane;

        if (!sectionPlane.HasValue)
        {
            settingsApi.SetSettingsValue("r_sectionPlane", "0 0 0 0");
            return;
        }

        // Components are joined with invariant culture so decimals use a dot; for example the
        // plane (0, 0, 1, -2.5) becomes "0 0 1 -2.5".
        settingsApi.SetSettingsValue("r_sectionPlane", 
            string.Join(" ", sectionPlane.Value.Values.Select(x => x.ToString(CultureInfo.InvariantCulture))));
    }

    public dvec4? GetAppliedSectionPlane()
    {
        return _appliedSectionPlane;
    }

    /// <summary>
    /// Runs one full or diff update. UpdateStarted fires before the API scope opens; UpdateComplete
    /// fires only after a successful send, because both early returns leave before it.
    /// </summary>
    private bool UpdateWorld(
        ExportedModelInstance root,
        IDictionary<ExportId, WorldGraphMaterial> materials,
        bool isInitialUpdate,
        IEnumerable<EntityPath> ignoredModels = null)
    {
        var eventArgs = new WorldTransferEventArgs(isInitialUpdate);
        try
        {
            UpdateStarted?.Invoke(this, eventArgs);
            IsUpdateInProgress = true;
            using IEltadorApiScope scope = _eltador.BeginApiScope();
            if (!scope.TryGetWorldApi(out IEltadorWorldApi worldApi))
            {
                return false;
            }

            lock (RendererLocks.WorldUpdateLock)
            {
                worldApi.BeginUpdateWorld();

                // A full update clears the renderer world and then every local cache, so cached
                // ids never point at renderer objects that no longer exist; default materials are
                // then sent again.
                if (isInitialUpdate)
                {
                    worldApi.ClearWorld();
                    Clear();
                    _materialCollection.SendDefaultMaterials(worldApi);
                }

                SendMaterials(materials, worldApi);

                if (!TrySendGeometryAndNewlyUsedMaterials(root, worldApi, isInitialUpdate, ignoredModels))
                {
                    return false;
                }
                _favoriteViewSyncer.SendToEltador();
                // On a full update the renderer calls back when it finishes, and only then is
                // InitialUpdateCompleted raised; diff updates pass no callback.
                worldApi.UpdateWorld(isInitialUpdate ? _ =>  InitialUpdateCompleted?.Invoke(this, eventArgs) : null);
                worldApi.EndUpdateWorld();
            }
        }
        finally
        {
            // Any finished or failed attempt discards the pending diff, so a stale one is not
            // replayed after a newer update.
            _pendingDiffUpdate = null;
            IsUpdateInProgress = false;
        }

        UpdateComplete?.Invoke(this, eventArgs);

        return true;
    }

    /// <summary>
    /// Resets all local state that mirrors the renderer world, including the asset and massing
    /// world states and the material collection; call it only together with ClearWorld.
    /// </summary>
    private void Clear()
    {
        _root = null;
        _entityIdPaths.Clear();
        _instances.Clear();
        _entityPathGroupMembershipIds.Clear();
        _lights.Clear();
        _sounds.Clear();
        _materialCollection.Clear();
        _materials.Clear();
        _sentModels.Clear();
        _sentRpcs.Clear();
        _rendererAssetWorldState.ClearAllAssetInstances();
        _rendererAssetWorldState.ClearAllModels();
        _externalDocumentMaterialIds.Clear();
        _externalDocumentGeometries.Clear();
        _externalDocumentGeometryUseCounts.Clear();
        _rendererNativeMassingWorldState.ClearAllInstances();
        _rendererNativeMassingWorldState.ClearAllModels();
    }

    /// <summary>
    /// An empty collection returns before an API scope is opened, so no update events are raised
    /// for it.
    /// </summary>
    private void UpdateAssetsShared(
        ICollection<SentAssetModel> modelsToUpdate)
    {
        if (!modelsToUpdate.Any())
        {
            return;
        }

        WrapInWorldUpdate(worldApi =>
        {
            {
                foreach (SentAssetModel model in modelsToUpdate)
                {
                    UpdateAssetModel(model, worldApi);
                }
            }
        });
    }

    /// <summary>
    /// The matching failures are copied to a list because successful resends remove entries from
    /// _failedAssetExports while the loop runs.
    /// </summary>
    private void ResendFailedAssetExports(AssetSourceType assetSourceType)
    {
        var failedExports = _failedAssetExports
                            .Where(kvp => kvp.Value.AssetModelKey.Source == assetSourceType)
                            .ToList();
        if (!failedExports.Any())
        {
            return;
        }

        WrapInWorldUpdate(worldApi =>
        {
            foreach (KeyValuePair<EntityPath, FailedAssetExport> kvp in failedExports)
            {
                EntityPath path = kvp.Key;
                FailedAssetExport export = kvp.Value;
                // The asset path is resolved again here, because it may differ under the new
                // library configuration.
                string assetPath = ToAssetRendererDataPath(export.AssetModelKey);

                SentAssetModel model = SendAssetOrGetExisting(export.AssetModelKey, worldApi, assetPath);
                if (model != null)
                {
                    SentModelInstance instance =
                        SendModelInstance(model, ToModelInstanceParams(export.Transformation), worldApi);
                    StoreEntityPathInstance(path, null, instance);
                    _rendererAssetWorldState.AddAssetInstance(instance, export.Transformation, export.IsReadonly);
                    // Only a successful resend clears the failure entry; failures stay recorded
                    // for the next configuration change.
                    _failedAssetExports.Remove(path);
                }
            }
        });
    }

    /// <summary>
    /// Runs an action inside a world update bracket with the update events and progress flag; if no
    /// world API is available it returns without raising any event.
    /// </summary>
    private void WrapInWorldUpdate(Action<IEltadorWorldApi> action)
    {
        using IEltadorApiScope scope = _eltador.BeginApiScope();
        if (!scope.TryGetWorldApi(out IEltadorWorldApi worldApi))
        {
            return;
        }

        WorldTransferEventArgs eventArgs = new WorldTransferEventArgs();
        UpdateStarted?.Invoke(this, eventArgs);
        IsUpdateInProgress = true;

        try
        {
            lock (RendererLocks.WorldUpdateLock)
            {
                worldApi.BeginUpdateWorld();

                action(worldApi);

                worldApi.UpdateWorld();
                worldApi.EndUpdateWorld();
            }
        }
        finally
        {
            _pendingDiffUpdate = null;
            IsUpdateInProgress = false;
        }

        UpdateComplete?.Invoke(this, eventArgs);
    }

    /// <summary>
    /// Reloads one asset model from its data file, moves its instances to the new model or removes
    /// them, then removes the old renderer model and the materials only it used.
    /// </summary>
    private void UpdateAssetModel(SentAssetModel model, IEltadorWorldApi worldApi)
    {
        int oldGeometryId = model.ModelId;
        AssetModelKey key = model;
        string assetRendererDataFile = ToAssetRendererDataPath(key);
        SentAssetModel sentModel = SendAsset(key, worldApi, assetRendererDataFile, true);
        // If reloading from cache fails for a cloud asset while offline assets are not in use, the
        // asset is downloaded synchronously and the send is tried once more, only when at least
        // one download succeeded.
        if (sentModel == null && key.Source == AssetSourceType.CloudStorage
                              && !_settingsDataProvider.CurrentSettingsData.GetValue<UseOfflineAssets, bool>())
        {
            IAssetRendererDataProvider.AssetDownloadResult loadingResult = 
                _assetRendererDataProvider.DownloadAssetsToCacheAsync(new[] { key.VariantId }).GetAwaiter().GetResult();
            if (loadingResult.Succeeded.Any())
            {
                sentModel = SendAsset(key, worldApi, assetRendererDataFile, true);
            }
        }
        // When no new model exists, every instance with a known placeholder transform is recorded
        // as a failed export so it can be restored after a later library change; the instances
        // themselves are removed below.
        if (sentModel == null)
        {
            _logger.LogError($"Asset data for asset id '{key.VariantId}' is unavailable.");

            foreach (KeyValuePair<EntityPath, SentModelInstance> kvp in _instances
                         .Where(x => x.Value.Model == model)
                         .ToArray())
            {
                RendererInstanceId instanceId = kvp.Value;
                if (_rendererAssetWorldState.TryGetPlaceholderTransform(instanceId, out dmat4 transformation))
                {
                    bool isReadonly = _rendererAssetWorldState.IsAssetInstanceReadOnly(instanceId);
                    _failedAssetExports[kvp.Key] = new FailedAssetExport(key, transformation, isReadonly);
                }
            }
        }
        // With a null new model every instance of the old model is removed.
        UpdateAssetInstances(model, sentModel, worldApi);

        worldApi.RemoveModel(oldGeometryId);
        // Materials shared by the old and new model are dropped from the old model's list so
        // RemoveModelMaterials keeps them; for example old [3, 5, 7] and new [5, 9] leave [3, 7]
        // to remove.
        if (sentModel != null
            && _assetMaterials.TryGetValue(oldGeometryId, out int[] oldMaterials)
            && _assetMaterials.TryGetValue(sentModel.ModelId, out int[] newMaterials))
        {
            _assetMaterials[oldGeometryId] = oldMaterials.Except(newMaterials).ToArray();
        }
        RemoveModelMaterials(oldGeometryId, worldApi);
    }

    /// <summary>
    /// Instances are gathered into an array first because RemoveInstance changes _instances during
    /// the loop. An instance is resent only when a new model exists and the asset state holds its
    /// transformation; otherwise it is just removed.
    /// </summary>
    private void UpdateAssetInstances(SentModel oldModel, SentModel updatedModel, IEltadorWorldApi worldApi)
    {
        using (_rendererAssetWorldState.BeginEditingScope())
        {
            foreach (KeyValuePair<EntityPath, SentModelInstance> kvp in _instances
                                                                        .Where(x => x.Value.Model == oldModel)
                                                                        .ToArray())
            {
                EntityPath entityPath = kvp.Key;
                SentModelInstance instance = kvp.Value;
                // The transformation must be read before RemoveInstance, which deletes the asset
                // instance record it comes from.
                if (updatedModel != null
                    && _rendererAssetWorldState.TryGetAssetInstance(instance, out (SentModelInstance _, dmat4 transformation) assetInstance))
                {
                    // The read-only flag is taken from the old instance before it is removed.
                    bool isReadonly = _rendererAssetWorldState.IsAssetInstanceReadOnly(instance);
                    RemoveInstance(oldModel, worldApi, entityPath, instance);

                    SentModelInstance newInstance = 
                        SendModelInstance(updatedModel, ToModelInstanceParams(assetInstance.transformation), worldApi);
                    _rendererAssetWorldState.AddAssetInstance(newInstance, assetInstance.transformation, isReadonly);
                    StoreEntityPathInstance(entityPath, null, newInstance);
                }
                else
                {
                    RemoveInstance(oldModel, worldApi, entityPath, instance);
                }
            }
        }
    }

    /// <summary>
    /// A face marked UseParentMaterial takes the material of the model configuration; otherwise its
    /// own front material wins.
    /// </summary>
    private static ExportId GetMaterialFront(ExportedFace face, ExportId frontMaterial)
    {
        return face.MaterialFront == ExportId.UseParentMaterial ? frontMaterial : face.MaterialFront;
    }

    private static ExportId GetMaterialBack(ExportedFace face, ExportId backMaterial)
    {
        return face.MaterialBack == ExportId.UseParentMaterial ? backMaterial : face.MaterialBack;
    }

    /// <summary>
    /// Reconciles the renderer's materials with the incoming set. It resends materials that are new
    /// or changed, removes those that are gone and unused, and recolours lights tied to changed
    /// materials.
    /// </summary>
    private void SendMaterials(
        IDictionary<ExportId, WorldGraphMaterial> materials,
        IEltadorWorldApi worldApi)
    {
        var previous = new Dictionary<ExportId, WorldGraphMaterial>(_materials);

        // Asset materials are taken out of the comparison set, so they are never removed here;
        // their lifetime follows the asset models through _assetMaterials.
        var removeMaterials = previous.Keys.Where(k => k.Id is AssetMaterialId).ToArray();
        foreach (ExportId id in removeMaterials)
        {
            previous.Remove(id);
        }

        var changedMaterials = new Dictionary<ExportId, WorldGraphMaterial>();
        foreach ((ExportId id, WorldGraphMaterial material) in materials)
        {
            bool isSame;
            // Every incoming id leaves the comparison set whether it changed or not, so after this
            // loop the set holds only ids missing from the incoming materials.
            if (previous.TryGetValue(id, out WorldGraphMaterial value))
            {
                previous.Remove(id);
                isSame = IsWorldGraphMaterialEqual(value, material);
            }
            else
            {
                isSame = false;
            }

            if (!isSame)
            {
                _materials[id] = material;
                changedMaterials[id] = material;
            }
        }

        // Ids still referenced by faces of any sent model stay in the renderer even though the
        // export no longer lists them.
        foreach (ConfiguredModelDefinition sentModel in _sentModels.Keys)
        {
            foreach (ExportedFace face in ((ExportedGeometry)sentModel.Definition.Content).Faces.Where(FaceIsValid))
            {
                previous.Remove(GetMaterialFront(face, sentModel.FrontMaterial));
                previous.Remove(GetMaterialBack(face, sentModel.BackMaterial));
            }
        }

        // What remains is unreferenced; external document material ids are kept because they are
        // not part of the exported set.
        foreach ((ExportId id, WorldGraphMaterial _) in previous)
        {
            if (!_externalDocumentMaterialIds.Contains(id))
            {
                RemoveMaterial(worldApi, id);
            }
        }

        foreach ((ExportId id, WorldGraphMaterial material) in changedMaterials)
        {
            ChangeMaterial(worldApi, id, material);
        }

        // Only lights whose stored material id is among the changed materials are affected.
        ChangeColorOfLights(changedMaterials, worldApi);
    }

    private static bool IsWorldGraphMaterialEqual(WorldGraphMaterial left, WorldGraphMaterial right)
    {
        return IsMaterialEqual(left.MainMaterial, right.MainMaterial) && IsMaterialEqual(left.AlternativeMaterial, right.AlternativeMaterial);
    }

    /// <summary>
    /// Identical references are equal. Two ExportedMaterial values are compared by name,
    /// parameters, texture and bump upgrade height, and any other pair counts as different, so it
    /// is always resent.
    /// </summary>
    private static bool IsMaterialEqual(Material left, Material right)
    {
        if (left == right)
        {
            return true;
        }

        if (left is ExportedMaterial leftMat && right is ExportedMaterial rightMat)
        {
            return leftMat.Name == rightMat.Name
                   && EqualityComparer<MaterialParameter>.Default.Equals(leftMat.Material,  rightMat.Material)
                   && EqualityComparer<TextureParams>.Default.Equals(leftMat.Texture, rightMat.Texture)
                   && leftMat.UpgradedBumpToDisplacementHeight == rightMat.UpgradedBumpToDisplacementHeight;
        }

        return false;
    }

    private void ChangeMaterial(
        IEltadorWorldApi worldApi,
        ExportId id,
        WorldGraphMaterial material)
    {
        if (_materialCollection.HasId(id, out int eltadorId))
        {
            SendMaterial(worldApi, material, eltadorId);
        }
    }

    /// <summary>
    /// Converts a material and adds it under the given renderer id. The alternative material is
    /// used only when one exists and the material selection setting is Simplified.
    /// </summary>
    private EltadorResult SendMaterial(
        IEltadorWorldApi worldApi, WorldGraphMaterial worldGraphMaterial, int eltadorId)
    {
        var material = worldGraphMaterial.MainMaterial;
        if (worldGraphMaterial.AlternativeMaterial != null && 
            _settingsDataProvider.CurrentSettingsData.GetValue<Eltador.EltadorSettings.Setting.MaterialSelection, Eltador.BasicTypes.MaterialSelection>() == Eltador.BasicTypes.MaterialSelection.Simplified)
        {
            material = worldGraphMaterial.AlternativeMaterial;
        }
        ExportedMaterial exportedMaterial = _rendererMaterialConverter.Convert(material);
        MaterialParameter parameter = exportedMaterial.Material;
        // When a bump upgrade height is set and the bump texture is detected as grayscale, the
        // bump becomes a displacement height: bumpAmount takes the upgrade height and the kind is
        // switched to the upgraded variant.
        if (exportedMaterial.UpgradedBumpToDisplacementHeight.HasValue)
        {
            try
            {
                parameter.bumpMapKind = _bumpMapTypeDetector.DetectBumpMapType(exportedMaterial.Texture.BumpTexture.File);
            }
            catch
            {
            }
            if (parameter.bumpMapKind == BumpMapKind.Grayscale)
            {
                parameter.bumpAmount = (float) exportedMaterial.UpgradedBumpToDisplacementHeight.Value;
                parameter.bumpMapKind = BumpMapKind.UpgradedGrayscaleToDisplacementHeight;
            }
        }

        TextureParams texture = exportedMaterial.Texture;
        return worldApi.AddMaterial(eltadorId,
            ref parameter,
            ref texture);
    }

    /// <summary>
    /// Materials the collection reports as added while geometry is sent are resent from _materials
    /// right away; the handler is detached in finally so it cannot outlive this update.
    /// </summary>
    private bool TrySendGeometryAndNewlyUsedMaterials(ExportedModelInstance root,
        IEltadorWorldApi worldApi,
        bool isFullUpdate,
        IEnumerable<EntityPath> ignoredModels = null)
    {
        void SetNewlyUsedMaterial(object sender, MaterialAddedEventArgs args)
        {
            if (_materials.TryGetValue(args.ExportId, out WorldGraphMaterial worldGraphMaterial))
            {
                SendMaterial(worldApi, worldGraphMaterial, args.EltadorId);
            }
            else
            {
                _logger.LogWarning($"Material {args.ExportId} was not exported");
            }
        }

        _materialCollection.MaterialAdded += SetNewlyUsedMaterial;

        try
        {
            return TrySendGeometry(root, worldApi, isFullUpdate, ignoredModels);
        }
        finally
        {
            _materialCollection.MaterialAdded -= SetNewlyUsedMaterial;
        }
    }

    /// <summary>
    /// Compares the last sent tree with the given one; with _root null after Clear, the given tree
    /// counts as entirely new.
    /// </summary>
    public TreeDifferences GetDifferenceFromLastRoot(ExportedModelInstance geometry)
    {
        return new TreeDifferences(_root, geometry);
    }

    /// <summary>
    /// Applies one tree diff. It first removes everything on removed paths, then sends every added
    /// model by content type, then settles materials, sounds and unused models. Finally it stores
    /// the new root as the base for the next diff.
    /// </summary>
    private bool TrySendGeometry(ExportedModelInstance root, IEltadorWorldApi worldApi, bool isFullUpdate, IEnumerable<EntityPath> ignoredModels = null)
    {
        TreeDifferences differences = GetDifferenceFromLastRoot(root);
        EntityPath[] removedPaths = differences.RemovedPaths.ToArray();
        Dictionary<EntityPath, int> soundsToBeRemoved = new Dictionary<EntityPath, int>();
        var removedExternalDocumentGeometries = new HashSet<ExportedGeometryFromExternalDocument>();
        SendingGeometry?.Invoke(this, new WorldTransferEventArgs(isFullUpdate));

        using var reparentedAssetInstancesScope = _rendererAssetWorldState.BeginEditingScope();
        
        // Removals run before additions so that counters and the sound map can recognise content
        // that is removed and re-added in the same diff.
        foreach (EntityPath path in removedPaths)
        {
            if (_lights.TryGetValue(path, out ActiveLight light))
            {
                worldApi.RemoveLight(light.EltadorId);
                _lights.Remove(path);
            }

            if (_sounds.TryGetValue(path, out int sound))
            {
                soundsToBeRemoved.Add(path, sound);
            }

            // Example: an external document geometry used by two paths has count 2; removing one
            // leaves 1, and removing the second reaches 0 and marks the geometry as removed.
            if (_externalDocumentGeometries.Remove(path, out ExportedGeometryFromExternalDocument geometry))
            {
                if (--_externalDocumentGeometryUseCounts[geometry] == 0)
                {
                    _externalDocumentGeometryUseCounts.Remove(geometry);
                    removedExternalDocumentGeometries.Add(geometry);
                }
            }

            // Instance removal uses the cached renderer ids; the model itself stays until
            // RemoveUnusedModels finds its usage count at zero.
            if (_instances.TryGetValue(path, out SentModelInstance instance))
            {
                worldApi.RemoveModelInstance(instance.Model.ModelId, instance.InstanceId);
                
                // A zero count is logged instead of being decremented, so the counter never goes
                // below zero.
                if (instance.Model.UsageCount == 0)
                {
                    _logger.LogWarning($"Negative usage count for {instance.Model.ModelId}");
                }
                else
                {
                    instance.Model.UsageCount--;
                }

                RemoveInstanceFromCache(path);
            }
        }

        // A copy of the added models, because ignored entries are removed from it.
        var addedModels = differences.AddedModels.ToList();

        if (ignoredModels != null)
        {
            var ignoredInstanceIdWithGroupIds =
                new Dictionary<ExportId, (EntityPath path,ExportId groupId)>();
            
            foreach (var ignoredModelPath in ignoredModels)
            {
                foreach (var addedModelDefinition in addedModels)
                {
                    // The break right after Remove stops the inner enumeration, which would
                    // otherwise fail on the changed list.
                    if (addedModelDefinition.Path.Equals(ignoredModelPath))
                    {
                        addedModels.Remove(addedModelDefinition);
                        ignoredInstanceIdWithGroupIds.Add(addedModelDefinition.Path.InstanceId, (addedModelDefinition.Path, addedModelDefinition.EvaluatedPath.GroupId));
                        break;
                    }
                }
            }

            if (ignoredInstanceIdWithGroupIds.Count > 0)
            {
                root = RendererUtils.FilterWorldModel(root, ignoredInstanceIdWithGroupIds).Item1;
            }
        }

        // Distinct ensures ToDictionary sees each RPC guid once; two RPCs with the same guid would
        // otherwise throw on a duplicate key.
        Dictionary<string, RpcReplacement> rpcReplacements = addedModels.Select(x => x.Definition.Content)
            .OfType<ExportedRpc>()
            .Select(r => r.Guid)
            .Distinct()
            .Select(r => r)
            .ToDictionary(r => r, r => _rpcParser.Get(r));

        // Assets and RPC replacements are downloaded before the loop, so the sends below find
        // their data in the cache.
        DownloadAssets(addedModels, rpcReplacements);

        var materials = new Dictionary<ExportId, WorldGraphMaterial>();

        var addedGeometriesFromExternalDocuments = new List<ExportedGeometryFromExternalDocument>();
        foreach (PathedModelDefinition path in addedModels)
        {
            if (path.Definition.Content is ExportedGeometry geometry)
            {
                dmat4 transformation = GetTransformationForInstance(path.Definition, path.EvaluatedPath, out bool isMirrored);

                // Native massings are cached in the massing world state instead of _sentModels, so
                // their models are created and removed separately.
                if (path.EvaluatedPath.FamilyClass == FamilyClass.NativeMasses)
                {
                    var massingModel = SendMassing(path.Definition, path.EvaluatedPath, isMirrored, worldApi);
                    var instanceParams = ToModelInstanceParams(transformation);
                    RendererInstanceId instance;
                    // While massings are hidden, an instance id is taken from the model's pool and
                    // recorded in the massing state, but no instance is sent and the path is not
                    // stored in _instances.
                    if (_rendererNativeMassingWorldState.AreMassingsHidden)
                    {
                        instance = new RendererInstanceId((uint)massingModel.ModelId, (uint)massingModel.InstanceIds.GetId(), SceneEntityType.ScnEntTypeModelInstance);
                    }
                    else
                    {
                        SentModelInstance sentInstance = SendModelInstance(massingModel, instanceParams, worldApi);
                        StoreEntityPathInstance(path.Path, path.EvaluatedPath.GroupId, sentInstance);
                        instance = sentInstance;
                    }
                    _rendererNativeMassingWorldState.AddInstance(instance, instanceParams);
                }
                else
                {
                    SentModel sentModel = SendModel(path.Definition, path.EvaluatedPath, isMirrored, worldApi);
                    if (sentModel != null)
                    {
                        ModelInstanceParams instanceParams = ToModelInstanceParams(transformation);
                        SentModelInstance instance = SendModelInstance(sentModel, instanceParams, worldApi);
                        StoreEntityPathInstance(path.Path, path.EvaluatedPath.GroupId, instance);
                    }
                }
            }
            else if (path.Definition.Content is ExportedAsset asset)
            {
                AssetModelKey key = new AssetModelKey(asset.Id, asset.Source, path.EvaluatedPath.AssetParametricOptionsData);
                string assetRendererDataFile = ToAssetRendererDataPath(key);
                // The AssetModelKey includes the parametric options, so each set of customisations
                // of one asset gets its own renderer model.
                SentAssetModel sentModel = SendAssetOrGetExisting(key, worldApi, assetRendererDataFile);
                var transformation = path.EvaluatedPath.Transform;
                bool isReadonly = path.EvaluatedPath.IsReadonly;
                if (sentModel != null)
                {
                    SentModelInstance instance =
                        SendModelInstance(sentModel, ToModelInstanceParams(transformation), worldApi);
                    StoreEntityPathInstance(path.Path, path.EvaluatedPath.GroupId, instance);
                    _rendererAssetWorldState.AddAssetInstance(instance, transformation, isReadonly);
                }
                else
                {
                    _logger.LogError($"Asset data for asset id: '{asset.Id}' unavailable.");
                }
            }
            else if (path.Definition.Content is ExportedRpc rpc)
            {
                // A default identifier means no replacement asset exists, and the RPC is skipped
                // with a warning.
                var rpcReplacement = rpcReplacements[rpc.Guid];
                if (rpcReplacement.Identifier == default)
                {
                    _logger.LogWarning("No replacement asset found for rpc with id: " + rpc.Guid);
                    continue;
                }
                SentModel sentModel = SendRpc(rpc, rpcReplacement, worldApi, _rpcReplacementProvider.GetPathToCachedAssetModel(rpcReplacement.Identifier));
                dmat4 mat = path.EvaluatedPath.Transform;
                // The rotation is seeded by the hash of the instance's position, so the same
                // position gets the same angle on every update, and the angle is spread over 0 to
                // 2π.
                if (rpcReplacement.RandomRotation)
                {
                    dvec3 pos = (mat * dvec4.UnitW).xyz;
                    var rotationAngle = new Random(pos.GetHashCode()).NextDouble() * (2 * Math.PI);
                    mat *= dmat4.RotateZ(rotationAngle);
                }
                SentModelInstance instance = SendModelInstance(sentModel, ToModelInstanceParams(mat), worldApi);
                StoreEntityPathInstance(path.Path, path.EvaluatedPath.GroupId, instance);
                _rendererAssetWorldState.AddRpcReplacementAssetInstance(instance, mat, true);
            }
            else if (path.Definition.Content is ExportedLight light)
            {
                // Every added light gets a new renderer id; lights on removed paths were already
                // taken out above.
                LightParams lightParams = AdjustLight(light, path.EvaluatedPath);
                int eltadorLightId = _eltadorViewIdManager.LightIds.GetId();
                worldApi.AddLight(eltadorLightId, ref lightParams);
                _lights[path.Path] = new ActiveLight
                {
                    EltadorId = eltadorLightId,
                    LightParams = lightParams,
                    MaterialId = path.EvaluatedPath.FrontMaterial
                };
            }
            else if (path.Definition.Content is ExportedSound sound)
            {
                SoundSourceParams soundSourceParams = AdjustSound(sound, path.EvaluatedPath);
                // A sound removed and re-added at the same path keeps its renderer id and is
                // updated in place; the entry is taken out of soundsToBeRemoved so it is not
                // removed later.
                if (soundsToBeRemoved.Remove(path.Path, out int removedSoundId))
                {
                    soundSourceParams.id = removedSoundId;
                    worldApi.UpdateSoundSource(soundSourceParams);
                }
                else
                {
                    int eltadorSoundId = _eltadorViewIdManager.SoundIds.GetId();
                    soundSourceParams.id = eltadorSoundId;
                    worldApi.AddSoundSource(soundSourceParams);
                    _sounds[path.Path] = eltadorSoundId;
                }
            }
            else if (path.Definition.Content is ExportedGeometryFromExternalDocument externalDocumentGeometry)
            {
                // A geometry already in use only gains a count. A first use that was not just
                // removed registers its materials; if it was removed in this same diff, it is
                // revived without re-adding them.
                if (_externalDocumentGeometryUseCounts.TryGetValue(externalDocumentGeometry, out int useCount))
                {
                    _externalDocumentGeometryUseCounts[externalDocumentGeometry] = useCount + 1;
                }
                else
                {
                    _externalDocumentGeometryUseCounts[externalDocumentGeometry] = 1;
                    var wasRemoved = removedExternalDocumentGeometries.Remove(externalDocumentGeometry);
                    if (!wasRemoved)
                    {
                        addedGeometriesFromExternalDocuments.Add(externalDocumentGeometry);
                        foreach ((ExportId id, WorldGraphMaterial worldGraphMaterial) in
                                 externalDocumentGeometry.Materials)
                        {
                            _materials[id] = worldGraphMaterial;
                            materials[id] = worldGraphMaterial;
                            _externalDocumentMaterialIds.Add(id);
                        }
                    }
                }

                _externalDocumentGeometries[path.Path] = externalDocumentGeometry;
            }
            else
            {
                string issue = 
                    path.Definition.Content == null
                        ? "content is missing"
                        : $"unexpected content type '{path.Definition.Content.GetType()}'";
                _logger.LogWarning($"{path.Definition.Id}: {issue}");
            }
        }

        // Materials of newly added external geometries; materials of removed geometries in this
        // set are kept.
        var remainingExternalDocumentMaterials = addedGeometriesFromExternalDocuments
            .SelectMany(m => m.Materials.Keys)
            .ToHashSet();
        
        foreach (var removedExternalDocumentGeometry in removedExternalDocumentGeometries)
        {
            foreach ((ExportId id, _) in removedExternalDocumentGeometry.Materials.Where(m => !remainingExternalDocumentMaterials.Contains(m.Key)))
            {
                _materials.Remove(id);
                _externalDocumentMaterialIds.Remove(id);
            }
        }
        
        // Materials brought in by external geometries are sent only if the collection already
        // holds an id for them; other ids are sent through the MaterialAdded handler when geometry
        // first uses them.
        foreach ((ExportId id, WorldGraphMaterial material) in materials)
        {
            ChangeMaterial(worldApi, id, material);
        }

        // Sounds left in the map were not re-added at their path, so they are removed from the
        // renderer and the map.
        foreach (KeyValuePair<EntityPath, int> _ in soundsToBeRemoved)
        {
            (EntityPath key, int value) = _;
            worldApi.RemoveSoundSource(value);
            _sounds.Remove(key);
        }

        // Models whose usage count reached zero are removed only after all additions, so a model
        // removed and re-added in the same diff is kept and reused.
        RemoveUnusedModels(_sentModels, worldApi);
        RemoveUnusedRpcModels(_sentRpcs, worldApi);
        RemoveUnusedMassingModels(worldApi);
        _rendererAssetWorldState.RemoveUnusedModels();

        // Stored only at the end, so the next diff compares against the tree just sent.
        _root = root;

        return true;
    }

    /// <summary>
    /// Renderer models are removed for the ids the massing state reports unused, and then the state
    /// drops them too.
    /// </summary>
    private void RemoveUnusedMassingModels(IEltadorWorldApi worldApi)
    {
        foreach (int modelId in _rendererNativeMassingWorldState.GetUnusedModelIds())
        {
            worldApi.RemoveModel(modelId);
        }
        _rendererNativeMassingWorldState.RemoveUnusedModels();
    }

    /// <summary>
    /// Drops every local record for a path; the lookups are cleared only if an instance was stored,
    /// while the path and group entries are removed in any case.
    /// </summary>
    private void RemoveInstanceFromCache(EntityPath path)
    {
        if (_instances.TryGetValue(path, out SentModelInstance instance))
        {
            RendererInstanceId rendererId = instance;
            _rendererAssetWorldState.RemoveAssetInstance(rendererId);
            _entityIdPaths.Remove(rendererId);
            _rendererNativeMassingWorldState.RemoveInstance(rendererId);
        }
        _instances.Remove(path);
        _entityPathGroupMembershipIds.Remove(path);
    }

    /// <summary>
    /// Removes unused models, and the materials recorded for them, from the renderer and from the
    /// given cache.
    /// </summary>
    private void RemoveUnusedModels<T>(Dictionary<T, SentModel> sentModels, IEltadorWorldApi worldApi)
    {
        foreach (KeyValuePair<T, SentModel> kvp in GetUnusedModelPairs(sentModels))
        {
            int modelId = kvp.Value.ModelId;
            worldApi.RemoveModel(modelId);
            RemoveModelMaterials(modelId, worldApi);
            sentModels.Remove(kvp.Key);
        }
    }

    /// <summary>
    /// Materials recorded for the model are removed by their renderer ids; models without an entry
    /// are left alone.
    /// </summary>
    private void RemoveModelMaterials(int modelId, IEltadorWorldApi worldApi)
    {
        if (_assetMaterials.TryGetValue(modelId, out int[] materialIds))
        {
            foreach (int materialId in materialIds)
            {
                worldApi.RemoveMaterial(materialId);
            }

            _assetMaterials.Remove(modelId);
        }
    }

    /// <summary>
    /// RPC replacement models must also be dropped from the asset world state; RemoveUnusedModels
    /// then finds the same unused entries again and removes them.
    /// </summary>
    private void RemoveUnusedRpcModels<T>(Dictionary<T, SentModel> sentModels, IEltadorWorldApi worldApi)
    {
        foreach (KeyValuePair<T, SentModel> kvp in GetUnusedModelPairs(sentModels))
        {
            _rendererAssetWorldState.RemoveRpcReplacementModel(kvp.Value.ModelId);
        }
        RemoveUnusedModels(sentModels, worldApi);
    }

    /// <summary>
    /// Returns a list rather than a lazy query, so callers can remove entries from the dictionary
    /// while looping over it.
    /// </summary>
    private static List<KeyValuePair<T, SentModel>> GetUnusedModelPairs<T>(Dictionary<T, SentModel> sentModels)
    {
        return sentModels
            .Where(x => x.Value is { UsageCount: 0 })
            .ToList();
    }

    /// <summary>
    /// Removes one instance from the renderer and all caches, lowering the model's usage count
    /// without the zero check used in TrySendGeometry.
    /// </summary>
    private void RemoveInstance(SentModel model, IEltadorWorldApi worldApi, EntityPath key,
        SentModelInstance instance)
    {
        worldApi.RemoveModelInstance(model.ModelId, instance.InstanceId);
        model.UsageCount--;

        RendererInstanceId rendererId = instance;
        _rendererAssetWorldState.RemoveAssetInstance(rendererId);

        RemoveInstanceFromCache(key);
    }

    /// <summary>
    /// Builds the instance transformation and reports whether it mirrors, so the caller can choose
    /// a matching mirrored model.
    /// </summary>
    private static dmat4 GetTransformationForInstance(ExportedModelDefinition definition, EvaluatedEntityPath path, out bool isMirrored)
    {
        var transformation = path.Transform;

        // Flip handedness if necessary
        isMirrored = transformation.IsMirrored();
        if (isMirrored)
        {
            // Adding a scale of -1 on X here, together with the same flip applied to the model
            // data in CreateFlippedModel, keeps the geometry where it was.
            transformation *= dmat4.Scale(-1, 1, 1);
        }

        if (definition.Content is ExportedGeometry geometry
            && geometry.BillboardConfiguration != BillboardConfiguration.None)
        {
            transformation = GetBillboardTransformation(transformation);
        }

        return transformation;
    }

    private static dmat4 GetBillboardTransformation(dmat4 transformation)
    {
        return transformation;
    }

    /// <summary>
    /// Same flow as SendModel, but cached in the massing world state, so massing models with equal
    /// configuration are shared among themselves only.
    /// </summary>
    private SentModel SendMassing(
        ExportedModelDefinition definition, EvaluatedEntityPath entityPath,
        bool isMirrored,
        IEltadorWorldApi worldApi)
    {
        ConfiguredModelDefinition configuration = new ConfiguredModelDefinition(
            definition,
            entityPath.FrontMaterial,
            entityPath.BackMaterial,
            entityPath.FamilyClass,
            isMirrored);
        if (_rendererNativeMassingWorldState.TryGetModel(configuration,  out var result))
        {
            return result;
        }

        ModelData modelData = CreateModelData(definition, entityPath, isMirrored);

        int eltadorId = _eltadorViewIdManager.ModelIds.GetId();
        worldApi.CreateModelFromGeometry(eltadorId, modelData);

        var model = new SentModel
        {
            ModelId = eltadorId,
        };
        _rendererNativeMassingWorldState.AddModel(configuration, model);
        return model;
    }
    
    /// <summary>
    /// Reuses a model when an equal configuration was already sent; record equality compares all
    /// five members, so a change in material, family class or mirroring creates a separate model.
    /// </summary>
    private SentModel SendModel(
        ExportedModelDefinition definition, EvaluatedEntityPath entityPath,
        bool isMirrored,
        IEltadorWorldApi worldApi)
    {
        ConfiguredModelDefinition configuration = new ConfiguredModelDefinition(
            definition,
            entityPath.FrontMaterial,
            entityPath.BackMaterial,
            entityPath.FamilyClass,
            isMirrored);

        // The usage count is not touched here; SendModelInstance raises it when an instance is
        // added.
        if (_sentModels.TryGetValue(configuration, out SentModel result))
        {
            return result;
        }

        ModelData modelData = CreateModelData(definition, entityPath, isMirrored);

        int eltadorId = _eltadorViewIdManager.ModelIds.GetId();
        worldApi.CreateModelFromGeometry(eltadorId, modelData);

        var model = new SentModel
        {
            ModelId = eltadorId,
        };
        _sentModels[configuration] = model;
        return model;
    }

    /// <summary>
    /// Builds model data with resolved materials, applies the path's family class and flips the
    /// data when the instance transform mirrors.
    /// </summary>
    private ModelData CreateModelData(
        ExportedModelDefinition definition, EvaluatedEntityPath entityPath,
        bool isMirrored)
    {
        ModelData modelData = CreateColoredModelData(definition, entityPath.FrontMaterial, entityPath.BackMaterial);
        modelData.FamilyClass = entityPath.FamilyClass;
        if (isMirrored)
        {
            modelData = CreateFlippedModel(modelData);
        }

        return modelData;
    }
    
    /// <summary>
    /// Billboard geometry is flattened together with its visible sub-instances and marked as a
    /// billboard of every kind; other geometry contributes only its own valid faces.
    /// </summary>
    private ModelData CreateColoredModelData(
        ExportedModelDefinition definition, ExportId frontMaterial, ExportId backMaterial)
    {
        var geometry = (ExportedGeometry)definition.Content;
        if (geometry.BillboardConfiguration != BillboardConfiguration.None)
        {
            ModelData flattenedData =
                CreateFlattenedModelData(definition, frontMaterial, backMaterial);
            flattenedData.BillboardFlags = BillboardType.BillboardTypeAll;
            return flattenedData;
        }

        var modelData = new ModelData();

        foreach (ExportedFace face in geometry.Faces.Where(FaceIsValid))
        {
            modelData.Add(ToModelData(face, frontMaterial, backMaterial, _materialCollection));
        }

        if (geometry is ExportedGeometryFromExternalDocument)
        {
            modelData.FamilyClass = FamilyClass.NativeMassesEmbedded;
        }

        return modelData;
    }

    /// <summary>
    /// Copies the data with a scale of -1 on X, the inverse of the flip in
    /// GetTransformationForInstance.
    /// </summary>
    private static ModelData CreateFlippedModel(ModelData data)
    {
        var flippedData = new ModelData();
        flippedData.Add(data, mat4.Scale(-1, 1, 1));
        return flippedData;
    }

    /// <summary>
    /// Recursively merges a definition's faces with those of visible geometry sub-instances. Each
    /// sub-instance is placed by its own transformation, and UseParentMaterial inherits the
    /// parent's front or back material at each level.
    /// </summary>
    private ModelData CreateFlattenedModelData(ExportedModelDefinition definition, ExportId frontMaterial,
        ExportId backMaterial)
    {
        var geometry = (ExportedGeometry)definition.Content;
        var modelData = new ModelData();

        foreach (ExportedFace face in geometry.Faces.Where(FaceIsValid))
        {
            modelData.Add(ToModelData(face, frontMaterial, backMaterial, _materialCollection));
        }

        foreach (ExportedModelInstance subInstance in definition.SubInstances.Where(instance =>
                     instance.IsVisible && instance.IsLayerVisible && instance.Definition.Content is ExportedGeometry))
        {
            ModelData subData = CreateFlattenedModelData(subInstance.Definition,
                subInstance.FrontMaterial == ExportId.UseParentMaterial ? frontMaterial : subInstance.FrontMaterial,
                subInstance.BackMaterial == ExportId.UseParentMaterial ? backMaterial : subInstance.BackMaterial);
            modelData.Add(subData, subInstance.Transformation.ToFloatMat4());
        }

        return modelData;
    }

    /// <summary>
    /// Hidden faces, faces on hidden layers and faces with no triangle indices are skipped
    /// everywhere, in sending and in material reference checks.
    /// </summary>
    private static bool FaceIsValid(ExportedFace face)
    {
        return face.IsVisible && face.IsLayerVisible && face.TriangleIndices.Any();
    }

    /// <summary>
    /// Converts one face into model data with a single index collector for its resolved front and
    /// back material ids.
    /// </summary>
    private ModelData ToModelData(ExportedFace face, ExportId frontMaterial, ExportId backMaterial, IEltadorMaterialCollection materialCollection)
    {
        var data = new ModelData();
        // Faces without normals are replaced by a smoothed version, which the code below assumes
        // brings normals.
        if (face.Normals == null)
        {
            face = _smoothedMeshGenerator.GenerateSmoothMesh(face);
        }

        int frontMaterialId = materialCollection.GetId(GetMaterialFront(face, frontMaterial));
        int backMaterialId = materialCollection.GetId(GetMaterialBack(face, backMaterial));

        var indexCollector = new IndexCollector(frontMaterialId, backMaterialId);
        data.IndexCollectors.Add(indexCollector);

        data.Vertices.AddRange(face.Points);
        if (face.Normals != null)
        {
            data.Normals.AddRange(face.Normals);
        }

        indexCollector.Indices.AddRange(face.TriangleIndices);
        data.NumIndices = indexCollector.Indices.Count;

        data.BacksideUvs = face.UvsBack?.ToList();
        data.Uvs = face.UvsFront?.ToList();

        if (face.Decals != null)
        {
            foreach (ExportedDecal decal in face.Decals)
            {
                // Each decal spans all triangle indices of the face, from index 0, and is placed
                // by its four corner UVs.
                data.Decals.Add(new DecalData
                {
                    MaterialId = materialCollection.GetId(decal.Material),
                    IndexStart = 0,
                    NumIndices = face.TriangleIndices.Length,
                    TopLeftUv = decal.Position.TopLeftUv,
                    TopRightUv = decal.Position.TopRightUv,
                    BottomLeftUv = decal.Position.BottomLeftUv,
                    BottomRightUv = decal.Position.BottomRightUv
                });
            }
        }

        return data;
    }

    /// <summary>
    /// Normalizes the matrix and narrows it to single precision for the renderer.
    /// </summary>
    private static ModelInstanceParams ToModelInstanceParams(dmat4 transformation)
    {
        transformation = NormalizeTransformation(transformation);
        return ModelInstanceParams.FromMatrix(transformation.ToFloatMat4());
    }

    /// <summary>
    /// Divides every element by m33 when it is not 1; for example a matrix with m33 = 2 and
    /// translation (4, 6, 0) becomes m33 = 1 with translation (2, 3, 0).
    /// </summary>
    private static dmat4 NormalizeTransformation(dmat4 t)
    {
        if (!t.m33.Equals(1))
        {
            t /= t.m33;
        }

        return t;
    }

    /// <summary>
    /// One renderer model per RPC object; repeated sends of an equal RPC return the cached model.
    /// </summary>
    private SentModel SendRpc(ExportedRpc rpc, RpcReplacement replacement, IEltadorWorldApi worldApi, string gltfPath)
    {
        if (_sentRpcs.TryGetValue(rpc, out SentModel oldModel))
        {
            return oldModel;
        }

        bool fitAabb = false;
        FamilyClass familyClass = FamilyClass.None;
        // The replacement's fit flag applies only when the RPC does not ask to ignore fitting.
        if (!rpc.IgnoreFitAabb)
        {
            fitAabb = replacement.FitAabb;
        }

        if (_rpcParser.IsFoliage(rpc.Guid))
        {
            familyClass = FamilyClass.Foliage;
        }

        var data = new RpcData
        {
            FamilyClass = familyClass,
            Guid = rpc.Guid,
            FitAabb = fitAabb,
            HeightInFeet = rpc.HeightInFeet,
            ReplacedContentFilename = gltfPath,
            BbSize = rpc.BbSize
        };

        int id = _eltadorViewIdManager.ModelIds.GetId();
        worldApi.CreateModelFromRpcData(id, data);

        var model = new SentAssetModel
        {
            ModelId = id,
            VariantId = replacement.Identifier,
            Source = AssetSourceType.CloudStorage
        };

        _sentRpcs[rpc] = model;
        _rendererAssetWorldState.AddRpcReplacementModel(model);
        return model;
    }

    /// <summary>
    /// Offline assets, and every asset while legacy offline assets are on, resolve through the file
    /// provider of their source; others use the cached renderer data path. A null path makes
    /// SendAsset return null.
    /// </summary>
    private string ToAssetRendererDataPath(AssetModelKey key)
    {
        AssetSourceType assetSourceType = key.Source;
        if (assetSourceType == AssetSourceType.OfflineAsset || _assetLibrarySourceState.UseLegacyOfflineAssets)
        {
            _assetComponentResolver.ResolveAssetFileProvider(assetSourceType)
                .TryGetFilePath(key.VariantId, out string assetFilePath);

            return assetFilePath;
        }
        else
        {
            return _assetRendererDataProvider.GetPathToCachedAssetRendererData(key);
        }
    }

    /// <summary>
    /// Reuses a sent model for the same key, otherwise sends it; any exception is logged with the
    /// key's customisations and turns into null.
    /// </summary>
    private SentAssetModel SendAssetOrGetExisting(AssetModelKey key, IEltadorWorldApi worldApi, string assetRendererDataFile)
    {
        try
        {
            return _rendererAssetWorldState.TryGetModel(key, out SentAssetModel model) 
                ? model
                : SendAsset(key, worldApi, assetRendererDataFile);

        }
        catch (Exception e)
        {
            _logger.LogException(e, $"Error while sending {key.Source} asset {key.VariantId} to the renderer. " +
                                 $"Customisations: {key.ParametricOptions}");
            return null;
        }
    }

    /// <summary>
    /// Loads an asset package, registers its materials, creates the renderer model and records it.
    /// A missing or absent file gives null, and so does a failed model creation.
    /// </summary>
    private SentAssetModel SendAsset(AssetModelKey key, IEltadorWorldApi worldApi, string assetRendererDataFile, bool reload = false)
    {
        if (assetRendererDataFile == null || !_fileSystemProvider.Exists(assetRendererDataFile))
        {
            return null;
        }

        // The model id is taken before loading so the material list below can be stored under it.
        int modelId = _eltadorViewIdManager.ModelIds.GetId();

        // The merge id falls back to the variant id when the provider finds no asset id for the
        // key.
        Guid mergeId = _assetRendererDataProvider.FindAssetId(key) ?? key.VariantId;
        AssetPackage assetPackage = _assetLoader.LoadAssetPackage(assetRendererDataFile, key.VariantId,
            mergeId);

        var materials = new List<int>();

        (AssetModelData modelData, AssetLoader.NewMaterial[] newMaterials) = _assetLoader.CreateModelData(key,
            assetPackage, (assedId, source, filename, customizationData) =>
            {
                // Asset material ids combine asset id, source, file name and customisation data,
                // so differently customised copies stay distinct materials.
                var id = new ExportId(new AssetMaterialId
                    { AssetId = assedId, Source = source, Name = filename, CustomizationData = customizationData });
                var isDefined = _materialCollection.HasId(id, out int materialId);
                // On reload every material is removed from the renderer and the loader's cache and
                // reported as undefined, so its data is loaded again.
                if (reload)
                {
                    RemoveMaterial(worldApi, id);
                    _assetLoader.UncacheMaterial(assedId, source, filename);
                    isDefined = false;
                }

                if (isDefined)
                {
                    materials.Add(materialId);
                }
                else
                {
                    materialId = _materialCollection.GetId(id);
                }

                return (materialId, isDefined);
            });

        // Materials the loader reports as new are stored in _materials, sent to the renderer and
        // recorded as owned by this model; a failed send is logged but the material stays
        // recorded.
        foreach (var newMaterial in newMaterials)
        {
            var materialId = new ExportId(new AssetMaterialId
            {
                AssetId = assetPackage.Id,
                Source = key.Source,
                Name = newMaterial.Filename,
                CustomizationData = newMaterial.CustomizationData
            });
            var worldGraphMaterial = _materials[materialId] = new WorldGraphMaterial
            {
                MainMaterial = newMaterial.Material
            };
            EltadorResult materialSendingResult = SendMaterial(worldApi, worldGraphMaterial, newMaterial.Id);
            if (materialSendingResult != EltadorResult.Ok)
            {
                _logger.LogError($"Unable to send asset material {newMaterial.Filename} to renderer: {materialSendingResult}.");
            }

            materials.Add(newMaterial.Id);
        }

        // Materials already defined and newly sent ones are both recorded, so removing this model
        // removes them all.
        _assetMaterials[modelId] = materials.ToArray();

        // A failed creation returns null after the material ids were recorded; those materials
        // stay in the renderer.
        EltadorResult result = worldApi.CreateModelFromGeometry2(modelId, modelData);

        if (result != EltadorResult.Ok)
        {
            _logger.LogError($"Unable to send asset {assetRendererDataFile} to renderer: {result}.");
            return null;
        }

        var sentAssetModel = new SentAssetModel
        {
            ModelId = modelId,
            Customizations = key.ParametricOptions,
            VariantId = key.VariantId,
            Source = key.Source
        };

        _rendererAssetWorldState.AddModel(sentAssetModel);
        return sentAssetModel;
    }

    /// <summary>
    /// Ensures asset and RPC replacement data is available before sending, and reports every failed
    /// id through one AssetDownloadFailed event.
    /// </summary>
    private void DownloadAssets(List<PathedModelDefinition> paths, Dictionary<string, RpcReplacement> rpcReplacements)
    {
        var failedAssetDownloads = new List<Guid>();
        // Assets are grouped by source, since each source uses its own loader or download path.
        foreach (var group in paths.Select(x => x.Definition.Content).OfType<ExportedAsset>().GroupBy(a => a.Source, a => a.Id))
        {
            if (group.Key == AssetSourceType.OfflineAsset || _assetLibrarySourceState.UseLegacyOfflineAssets)
            {
                var assetLoader = _assetComponentResolver.ResolveAssetPackageLoader(group.Key);
                AssetLoadingResult result = assetLoader.LoadPackages(group.ToArray());
                failedAssetDownloads.AddRange(result.FailedAssetIds);
            }
            else
            {
                // The async download runs through Task.Run and is waited on synchronously, so the
                // world update blocks until the cache is filled.
                IAssetRendererDataProvider.AssetDownloadResult downloadResult =
                    Task.Run(async () => await _assetRendererDataProvider.DownloadAssetsToCacheAsync(group))
                        .GetAwaiter().GetResult();
                failedAssetDownloads.AddRange(downloadResult.Failed.Keys);
            }
        }

        // RPC replacements are downloaded only when offline assets are not in use; empty
        // identifiers are skipped.
        if (!_settingsDataProvider.CurrentSettingsData.GetValue<Eltador.EltadorSettings.Setting.UseOfflineAssets, bool>())
        {
            var rpcAssets = rpcReplacements.Values.Select(r => r.Identifier).Where(r => r != Guid.Empty).ToArray();
            if (rpcAssets.Any())
            {
                var (_, downloadFailed) = Task.Run(async () =>
                        await _rpcReplacementProvider.DownloadRpcReplacementsToCacheAsync(rpcAssets))
                    .GetAwaiter().GetResult();
                failedAssetDownloads.AddRange(downloadFailed);
            }
        }

        // The event is raised only when something failed.
        if (failedAssetDownloads.Any())
        {
            AssetDownloadFailed?.Invoke(this, new AssetDownloadFailedEventArgs
            {
                AssetIds = failedAssetDownloads.ToArray()
            });
        }
    }

    /// <summary>
    /// The renderer material is removed only if the collection held an id for it.
    /// </summary>
    private void RemoveMaterial(IEltadorWorldApi worldApi, ExportId id)
    {
        if (_materialCollection.RemoveId(id, out int materialId))
        {
            worldApi.RemoveMaterial(materialId);
        }
    }

    /// <summary>
    /// Takes an instance id from the model's own pool, adds the instance and raises the usage count
    /// that RemoveUnusedModels checks.
    /// </summary>
    private static SentModelInstance SendModelInstance(SentModel model, ModelInstanceParams instanceParams, IEltadorWorldApi api)
    {
        int instanceId = model.InstanceIds.GetId();
        api.AddModelInstance(model.ModelId, instanceId, ref instanceParams);
        model.UsageCount++;
        return new SentModelInstance
        {
            InstanceId = instanceId,
            Model = model
        };
    }

    /// <summary>
    /// Records the instance under its path and the path under its renderer id; a null group id
    /// leaves any group entry for the path unchanged.
    /// </summary>
    private void StoreEntityPathInstance(EntityPath path, ExportId? groupId,
        SentModelInstance sentModelInstance)
    {
        _instances[path] = sentModelInstance;
        _entityIdPaths[sentModelInstance] = path;
        if (groupId.HasValue)
        {
            _entityPathGroupMembershipIds[path] = groupId.Value;
        }
    }

    /// <summary>
    /// Builds renderer light parameters: position from the transform's translation column,
    /// orientation from its remapped axes, and shape and distribution from the light's type. Colour
    /// comes from the light, otherwise from its front material, otherwise white.
    /// </summary>
    private LightParams AdjustLight(ExportedLight light,
        EvaluatedEntityPath path)
    {
        vec4 v = (vec4)path.Transform.Column3;
        var lightParams = new LightParams 
        { 
            x = v.x,
            y = v.y,
            z = v.z,
            red = 1,
            green = 1,
            blue = 1,
            alpha = 1,
            lightShape = LightShape.PointSource,
            lightDistribution = LightDistribution.Sphere,
            lightIntensity = (float)light.Intensity,
        };

        // The right factor remaps the axes, and each column of the product is normalized so that
        // scaling in the entity transform does not reach the rotation.
        var lightDirectionMatrix = path.Transform * new dmat4(dvec3.UnitZ, dvec3.UnitY, -dvec3.UnitX);

        var newCoordinateSystemX = (vec3)lightDirectionMatrix.Column0.xyz.Normalized;
        var newCoordinateSystemY = (vec3)lightDirectionMatrix.Column1.xyz.Normalized;
        var newCoordinateSystemZ = (vec3)lightDirectionMatrix.Column2.xyz.Normalized;
        
        lightParams.rotation = new[]
        {
            newCoordinateSystemX.x, newCoordinateSystemX.y, newCoordinateSystemX.z,
            newCoordinateSystemY.x, newCoordinateSystemY.y, newCoordinateSystemY.z,
            newCoordinateSystemZ.x, newCoordinateSystemZ.y, newCoordinateSystemZ.z,
        };

        if (light is ExportedPointLight pointLight)
        {
            lightParams.lightShape = LightShape.PointSource;
            lightParams.lightDistribution = LightDistribution.Sphere;
            // The renderer takes a diameter here; a radius of 0.05 gives a shape parameter of 0.1.
            lightParams.shapeParam1 = (float)pointLight.LightSourceRadius * 2;
        }
        else if (light is ExportedSpotLight spotLight)
        {
            lightParams.lightShape = LightShape.PointSource;
            lightParams.lightDistribution = LightDistribution.Cone;
            lightParams.beamAngle = (float) spotLight.BeamAngle;
        }
        else if (light is ExportedIesLight iesLight)
        {
            lightParams.lightShape = LightShape.PointSource;
            lightParams.lightDistribution = LightDistribution.Sphere;
            lightParams.lightProfilePath = _iesLightCache.WriteIesProfileToTemp(iesLight.IesFileContent, iesLight.IesFile);
        }
        else if (light is ExportedLinearLight linearLight)
        {
            lightParams.lightShape = LightShape.LinearSource;
            lightParams.lightDistribution = LightDistribution.Sphere;
            lightParams.shapeParam1 = (float)linearLight.Length;
        }
        else if (light is ExportedRectangularLight rectLight)
        {
            lightParams.lightShape = LightShape.RectangularSource;
            lightParams.lightDistribution = LightDistribution.Matte;
            lightParams.shapeParam1 = (float)rectLight.Length;
            lightParams.shapeParam2 = (float)rectLight.Width;
        }
        else if (light is ExportedDiskLight diskLight)
        {
            lightParams.lightShape = LightShape.DiscSource;
            lightParams.lightDistribution = LightDistribution.Matte;
            lightParams.shapeParam1 = (float)diskLight.LightSourceRadius * 2;
        }
        else if (light is ExportedComplexLight complexLight)
        {
            lightParams.lightShape = complexLight.LightShape;
            lightParams.lightDistribution = complexLight.LightDistribution;
            lightParams.beamAngle = complexLight.BeamAngle;
            lightParams.shapeParam1 = complexLight.ShapeParam1;
            lightParams.shapeParam2 = complexLight.ShapeParam2;
            if (complexLight.IesFileContent is not null)
            {
                lightParams.lightProfilePath = _iesLightCache.WriteIesProfileToTemp(complexLight.IesFileContent, complexLight.IesFile);
            }
        }
        
        // An explicit light colour wins over the front material's diffuse colour.
        if (light.Color != null)
        {
            lightParams.red = (float) light.Color.Value.r;
            lightParams.green = (float) light.Color.Value.g;
            lightParams.blue = (float) light.Color.Value.b;
        }
        else if (path.FrontMaterial.HasValue && _materials.TryGetValue(path.FrontMaterial, out WorldGraphMaterial material))
        {
            var diffuse = GetDiffuseColor(material.MainMaterial);
            lightParams.red = (float)diffuse.r;
            lightParams.green = (float)diffuse.g;
            lightParams.blue = (float)diffuse.b;
        }
        
        return lightParams;
    }

    /// <summary>
    /// Starts from renderer defaults and applies position, volume, distance limits and, when given,
    /// the sound file.
    /// </summary>
    private static SoundSourceParams AdjustSound(ExportedSound sound,
        EvaluatedEntityPath path)
    {
        vec4 v = (vec4)path.Transform.Column3;
        var soundParams = new SoundSourceParams();
        soundParams.SetToDefault();
        soundParams.x = v.x;
        soundParams.y = v.y;
        soundParams.z = v.z;
        soundParams.maxVol = (uint) sound.Volume;
        soundParams.minDist = (float) sound.DistanceAtFullVolume;
        soundParams.maxDist = (float) sound.DistanceAtZeroVolume;
        if (sound.SoundFile != null)
        {
            soundParams.file = sound.SoundFile;
        }

        SanitizeSound(ref soundParams);

        return soundParams;
    }

    /// <summary>
    /// Clamps the full-volume distance to the zero-volume distance; minDist 10 with maxDist 5
    /// becomes 5 and 5.
    /// </summary>
    private static void SanitizeSound(ref SoundSourceParams sound)
    {
        if (sound.minDist > sound.maxDist)
        {
            sound.minDist = sound.maxDist;
        }
    }

    /// <summary>
    /// Resends each light tied to a changed material with the material's diffuse colour, by
    /// removing and adding it again under the same renderer id.
    /// </summary>
    private void ChangeColorOfLights(
        Dictionary<ExportId, WorldGraphMaterial> changedMaterials,
        IEltadorWorldApi worldApi)
    {
        if (changedMaterials.Count == 0)
        {
            return;
        }

        foreach (KeyValuePair<EntityPath, ActiveLight> kvp in _lights.ToList())
        {
            ActiveLight activeLight = kvp.Value;
            if (activeLight.MaterialId.HasValue && changedMaterials.TryGetValue(activeLight.MaterialId, out WorldGraphMaterial material))
            {
                // A light the renderer no longer knows is dropped from the cache instead of being
                // re-added.
                if (worldApi.RemoveLight(activeLight.EltadorId) == EltadorResult.NotFound)
                {
                    _lights.Remove(kvp.Key);
                    continue;
                }

                LightParams lightParams = activeLight.LightParams;
                var diffuse = GetDiffuseColor(material.MainMaterial);
                lightParams.red = (float)diffuse.r;
                lightParams.green = (float)diffuse.g;
                lightParams.blue = (float)diffuse.b;
                activeLight.LightParams = lightParams;
                worldApi.AddLight(activeLight.EltadorId, ref lightParams);
            }
        }
    }

    /// <summary>
    /// Exported materials give their parameter's diffuse colour; other materials give their albedo,
    /// with white when none is set and an exception for any other albedo kind.
    /// </summary>
    private static dvec3 GetDiffuseColor(Material material)
    {
        if (material is ExportedMaterial exportedMaterial)
        {
            return exportedMaterial.Material.GetDiffuseColor();
        }

        return material.GetAlbedoColor() switch
        {
            null => dvec3.Ones,
            ExplicitColor color => (dvec3)color,
            _ => throw new ArgumentException("Invalid diffuse color", nameof(material))
        };
    }

    /// <summary>
    /// Cache key for geometry models: the same definition yields separate renderer models for
    /// different materials, family classes or mirroring.
    /// </summary>
    public record ConfiguredModelDefinition(
        ExportedModelDefinition Definition,
        ExportId FrontMaterial,
        ExportId BackMaterial,
        FamilyClass FamilyClass,
        bool IsMirrored);

    /// <summary>
    /// Data needed to resend an asset instance later: its key, world transformation and read-only
    /// flag.
    /// </summary>
    private class FailedAssetExport
    {
        public AssetModelKey AssetModelKey { get; }

        public dmat4 Transformation { get; }

        public bool IsReadonly { get; }

        public FailedAssetExport(AssetModelKey assetModelKey, dmat4 transformation, bool isReadonly)
        {
            AssetModelKey = assetModelKey;
            Transformation = transformation;
            IsReadonly = isReadonly;
        }
    }

    /// <summary>
    /// Queues updates while deferral is active and replays them in order on Dispose.
    /// </summary>
    private sealed class DeferUpdatesScope : IDisposable
    {
        private readonly RendererWorldUpdater _owner;
        private readonly Queue<Func<bool>> _pendingUpdates = new Queue<Func<bool>>();

        public DeferUpdatesScope(RendererWorldUpdater owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// The owner's scope is cleared before replaying, so the replayed calls reach the renderer
        /// instead of being queued again.
        /// </summary>
        public void Dispose()
        {
            _owner._deferredUpdatesScope = null;
            while (_pendingUpdates.Count > 0)
            {
                _pendingUpdates.Dequeue().Invoke();
            }
        }

        /// <summary>
        /// A full update drops everything queued before it, since it replaces the whole world; diff
        /// updates are queued with forceUpdate so they are sent even while live updates are off.
        /// </summary>
        public void DeferUpdate(ExportedModelInstance root, IDictionary<ExportId, WorldGraphMaterial> materials, bool isFullUpdate)
        {
            Dictionary<ExportId, WorldGraphMaterial> materialsCopy =
                new Dictionary<ExportId, WorldGraphMaterial>(materials);
            if (isFullUpdate)
            {
                _pendingUpdates.Clear();
                _pendingUpdates.Enqueue(() => _owner.TrySendNewModel(root, materialsCopy));
            }
            else
            {
                _pendingUpdates.Enqueue(() => _owner.TrySendDiffUpdate(root, materialsCopy, true));
            }
        }
    }
}
