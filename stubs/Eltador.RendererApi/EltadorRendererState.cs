// Stand-in for the renderer (Eltador.RendererApi): the in-memory renderer state behind all APIs. It keeps what the code
// sends (world, materials, lights, sounds, entity groups, placeholders, effects, settings, camera, sun, video path,
// annotations) so it can be read back, answers queries from that state, draws blank captures with SkiaSharp, and lets a
// caller act as the user in the viewport (Simulate* methods).
using System.Collections.Concurrent;
using Eltador.Renderer;
using Eltador.RendererApi.DataModel;
using GlmSharp;
using SkiaSharp;

namespace Eltador.RendererApi;

/// <summary>
/// Keeps in memory what callers send through the renderer interfaces it implements: models,
/// instances, materials, lights, sound sources, entity groups, placeholders, effects, settings,
/// camera, sun, keyframes and rooms, all in public collections and properties so they can be read
/// back. Queries such as group bounding boxes, intersections and footprints are answered by
/// transforming each stored model's vertices with its instance matrix. Most state sits in
/// concurrent dictionaries, while changes to the keyframe, console-command and callback lists are
/// made under one shared lock. Callbacks are added through Subscribe, whose disposable removes them
/// at most once, and the Simulate methods call a snapshot of each list so a callback may
/// unsubscribe while it runs. Reset clears the world, keyframes and callbacks but keeps settings,
/// camera and sun; captures and thumbnails are blank light-grey images.
/// </summary>
public sealed class EltadorRendererState :
    IEltadorWorldApi, IEltadorEntityGroupApi, IEltadorPlaceholderApi, IEltadorInteractionApi, IEltadorCaptureApi,
    IEltadorHeadlessApi, IEltadorVideoEditorApi, IEltadorCameraApi, IEltadorSunAndLocationApi, IEltadorSettingsApi,
    IEltadorAnnotationApi, IEltadorSelectionApi, IEltadorRpcApi, IEltadorUpdateIndicatorApi, IEltadorIntersectionQueryApi,
    IEltadorFootprintImageApi, IEltadorBuildingPerformanceApi, IEltadorUtilitiesApi, IEltadorViewsApi
{
    private readonly EltadorInstance _instance;
    private readonly object _gate = new();
    private int _worldUpdateDepth;

    internal EltadorRendererState(EltadorInstance instance) => _instance = instance;

    // ---- state, readable by tests and the example ----
    public ConcurrentDictionary<int, (MaterialParameter Parameter, TextureParams Textures)> Materials { get; } = new();
    public ConcurrentDictionary<int, ModelData> Models { get; } = new();
    public ConcurrentDictionary<int, RpcData> RpcModels { get; } = new();
    public ConcurrentDictionary<(int ModelId, int InstanceId), ModelInstanceParams> ModelInstances { get; } = new();
    public ConcurrentDictionary<int, EltadorAPI.LightParams> Lights { get; } = new();
    public ConcurrentDictionary<int, SoundSourceParams> SoundSources { get; } = new();
    public ConcurrentDictionary<long, HashSet<ModelEntityId>> EntityGroups { get; } = new();
    public ConcurrentDictionary<long, HashSet<ModelEntityId>> PlaceholderEntityGroups { get; } = new();
    public ConcurrentDictionary<uint, PlaceholderData> PlaceholderModels { get; } = new();
    public ConcurrentDictionary<(uint PlaceholderId, uint InstanceId), PlaceholderInstanceParams> PlaceholderInstances { get; } = new();
    public ConcurrentDictionary<RendererInstanceId, IVisualEffect> VisualEffects { get; } = new();
    public ConcurrentDictionary<string, string> Settings { get; } = new();
    public List<string> ConsoleCommands { get; } = [];
    public ConcurrentDictionary<int, Annotation> Annotations { get; } = new();
    public Dictionary<string, RpcApiMapping> RpcMappings { get; } = new();
    public ConcurrentDictionary<uint, (mat4 Transformation, BuildingPerformanceGeometryParams Geometry, uint ColorIndex)> Rooms { get; } = new();
    public vec4[] RoomColorTable { get; private set; } = [];
    public EltadorAPI.CameraParams Camera { get; private set; } = EltadorAPI.CameraParams.CreateDefault();
    public CameraTransitionFlags LastCameraTransition { get; private set; }
    /// <summary>The renderer always has a sun: until one is set, noon of 21 June 2025 at 0° N 0° E (UTC).</summary>
    public EltadorAPI.TimeData TimeData { get; private set; } = WithSunOfDate(new()
    {
        sunMode = EltadorAPI.SunMode.SUN_MODE_DATE, day = 21, month = 6, year = 2025, hour = 12f,
    });
    public bool IsUpdateIndicatorShown { get; private set; }
    public int WorldUpdateCount { get; private set; }
    public int RenderedFrames { get; private set; }
    public string? InteractionMode { get; private set; }
    public (uint PlaceholderId, uint InstanceId, PlaceholderEditKind Kind)? PlaceholderEditMode { get; private set; }
    public float PlaceholderRotationSnapping { get; private set; }
    public float MinimalPlaceholderScale { get; private set; }
    public MultiAssetPlacementAreaSelectionMethod AreaSelectionMethod { get; private set; }
    public float RectangleSelectionWidth { get; private set; } = 10f;
    public bool SelectionEffectsActive { get; private set; }

    // video path
    public List<Keyframe> Keyframes { get; } = [];
    public VideoPathParams VideoPathParams { get; private set; } = new() { totalDurationSeconds = 10 };
    public int EnteredKeyframeIndex { get; private set; } = -1;
    public bool IsVideoPathVisible { get; private set; }
    public bool AreGridLinesShown { get; private set; }
    public bool IsPreviewRunning => _previewFinished != null;
    private Action<int>? _previewFinished;

    // callbacks registered by the code
    private readonly List<(SceneEntityType Type, long GroupId, uint MaxId, EntityInteractionCallback Callback)> _entityCallbacks = [];
    private readonly List<PlaceholderPlacedCallback> _placeholderPlacedCallbacks = [];
    private readonly List<(SceneEntityType Type, long GroupId, DragSelectionUpdateCallback Callback)> _dragSelectionCallbacks = [];
    private readonly List<Action<bool>> _areaSelectionStateCallbacks = [];
    private readonly List<Action> _areaSelectionCallbacks = [];
    private readonly List<PlaceholderTransformedCallback> _placeholderTransformedCallbacks = [];
    private readonly List<PlaceholderTransformationStatusChangedCallback> _placeholderStatusCallbacks = [];
    private readonly List<Action<uint>> _keyframeCreatedCallbacks = [];
    private readonly List<Action<uint>> _keyframeEnteredCallbacks = [];

    /// <summary>Drops the world when the renderer stops; settings, camera and sun stay as last set.</summary>
    internal void Reset()
    {
        lock (_gate)
        {
            Materials.Clear(); Models.Clear(); RpcModels.Clear(); ModelInstances.Clear(); Lights.Clear(); SoundSources.Clear();
            EntityGroups.Clear(); PlaceholderEntityGroups.Clear(); PlaceholderModels.Clear(); PlaceholderInstances.Clear();
            VisualEffects.Clear(); Annotations.Clear(); Rooms.Clear(); Keyframes.Clear();
            EnteredKeyframeIndex = -1; _previewFinished = null; _worldUpdateDepth = 0;
            _entityCallbacks.Clear(); _placeholderPlacedCallbacks.Clear(); _dragSelectionCallbacks.Clear();
            _areaSelectionStateCallbacks.Clear(); _areaSelectionCallbacks.Clear(); _placeholderTransformedCallbacks.Clear();
            _placeholderStatusCallbacks.Clear(); _keyframeCreatedCallbacks.Clear(); _keyframeEnteredCallbacks.Clear();
        }
    }

    private IDisposable Subscribe<T>(List<T> list, T item)
    {
        lock (_gate) list.Add(item);
        return new ActionDisposable(() => { lock (_gate) list.Remove(item); });
    }

    private sealed class ActionDisposable(Action action) : IDisposable
    {
        private Action? _action = action;
        public void Dispose() => Interlocked.Exchange(ref _action, null)?.Invoke();
    }

    // ---------------------------------------------------------------- world
    public EltadorResult BeginUpdateWorld() { Interlocked.Increment(ref _worldUpdateDepth); return EltadorResult.OK; }

    public EltadorResult UpdateWorld(Action<EltadorResult>? onUpdated = null)
    {
        WorldUpdateCount++;
        onUpdated?.Invoke(EltadorResult.OK);
        return EltadorResult.OK;
    }

    public EltadorResult EndUpdateWorld()
    {
        if (Interlocked.Decrement(ref _worldUpdateDepth) < 0)
        {
            Interlocked.Exchange(ref _worldUpdateDepth, 0);
            return EltadorResult.Error;
        }
        return EltadorResult.OK;
    }

    public EltadorResult ClearWorld()
    {
        Models.Clear(); RpcModels.Clear(); ModelInstances.Clear(); Lights.Clear(); SoundSources.Clear(); Materials.Clear();
        return EltadorResult.OK;
    }

    public EltadorResult WaitForNumFramesRendered(int numFrames)
    {
        RenderedFrames += Math.Max(0, numFrames);
        return EltadorResult.OK;
    }

    public EltadorResult AddMaterial(int materialId, ref MaterialParameter parameter, ref TextureParams textures)
    {
        Materials[materialId] = (parameter, textures);
        return EltadorResult.OK;
    }

    public EltadorResult RemoveMaterial(int materialId) => Materials.TryRemove(materialId, out _) ? EltadorResult.OK : EltadorResult.NotFound;

    public EltadorResult CreateModelFromGeometry(int modelId, ModelData modelData)
    {
        if (modelData == null) return EltadorResult.NullObject;
        Models[modelId] = modelData;
        return EltadorResult.OK;
    }

    public EltadorResult CreateModelFromGeometry2(int modelId, ModelData modelData) => CreateModelFromGeometry(modelId, modelData);

    public EltadorResult CreateModelFromRpcData(int modelId, RpcData rpcData)
    {
        if (rpcData == null) return EltadorResult.NullObject;
        RpcModels[modelId] = rpcData;
        return EltadorResult.OK;
    }

    public EltadorResult RemoveModel(int modelId)
    {
        bool removed = Models.TryRemove(modelId, out _) | RpcModels.TryRemove(modelId, out _);
        foreach (var key in ModelInstances.Keys.Where(k => k.ModelId == modelId).ToList())
            ModelInstances.TryRemove(key, out _);
        return removed ? EltadorResult.OK : EltadorResult.NotFound;
    }

    public EltadorResult AddModelInstance(int modelId, int instanceId, ref ModelInstanceParams instanceParams)
    {
        if (!Models.ContainsKey(modelId) && !RpcModels.ContainsKey(modelId)) return EltadorResult.NotFound;
        ModelInstances[(modelId, instanceId)] = instanceParams;
        return EltadorResult.OK;
    }

    public EltadorResult RemoveModelInstance(int modelId, int instanceId) =>
        ModelInstances.TryRemove((modelId, instanceId), out _) ? EltadorResult.OK : EltadorResult.NotFound;

    public EltadorResult AddModelInstances(IEnumerable<(ModelEntityId Id, ModelInstanceParams Params)> instances, out EltadorResult[] results)
    {
        results = instances.Select(i => { var p = i.Params; return AddModelInstance((int)i.Id.ModelId, (int)i.Id.InstanceId, ref p); }).ToArray();
        return results.All(r => r == EltadorResult.OK) ? EltadorResult.OK : EltadorResult.Error;
    }

    public EltadorResult RemoveModelInstances(IEnumerable<ModelEntityId> instances, out EltadorResult[] results)
    {
        results = instances.Select(i => RemoveModelInstance((int)i.ModelId, (int)i.InstanceId)).ToArray();
        return results.All(r => r == EltadorResult.OK) ? EltadorResult.OK : EltadorResult.Error;
    }

    public EltadorResult AddLight(int lightId, ref EltadorAPI.LightParams lightParams)
    {
        Lights[lightId] = lightParams;
        return EltadorResult.OK;
    }

    public EltadorResult RemoveLight(int lightId) => Lights.TryRemove(lightId, out _) ? EltadorResult.OK : EltadorResult.NotFound;

    public EltadorResult AddSoundSource(SoundSourceParams soundSourceParams)
    {
        return SoundSources.TryAdd(soundSourceParams.id, soundSourceParams) ? EltadorResult.OK : EltadorResult.Error;
    }

    public EltadorResult UpdateSoundSource(SoundSourceParams soundSourceParams)
    {
        if (!SoundSources.ContainsKey(soundSourceParams.id)) return EltadorResult.NotFound;
        SoundSources[soundSourceParams.id] = soundSourceParams;
        return EltadorResult.OK;
    }

    public EltadorResult RemoveSoundSource(int soundSourceId) =>
        SoundSources.TryRemove(soundSourceId, out _) ? EltadorResult.OK : EltadorResult.NotFound;

    // ---------------------------------------------------------------- entity groups
    public EltadorResult CreateEntityGroup(long entityGroupId) =>
        EntityGroups.TryAdd(entityGroupId, []) ? EltadorResult.OK : EltadorResult.Error;

    public EltadorResult RemoveEntityGroup(long entityGroupId)
    {
        PlaceholderEntityGroups.TryRemove(entityGroupId, out _);
        return EntityGroups.TryRemove(entityGroupId, out _) ? EltadorResult.OK : EltadorResult.NotFound;
    }

    private EltadorResult WithGroup(ConcurrentDictionary<long, HashSet<ModelEntityId>> groups, long groupId, Func<HashSet<ModelEntityId>, bool> action)
    {
        if (!EntityGroups.ContainsKey(groupId)) return EltadorResult.NotFound;
        var set = groups.GetOrAdd(groupId, _ => []);
        lock (set) return action(set) ? EltadorResult.OK : EltadorResult.Error;
    }

    public EltadorResult AddModelInstanceToEntityGroup(long entityGroupId, uint modelId, uint instanceId) =>
        WithGroup(EntityGroups, entityGroupId, s => s.Add(new ModelEntityId(modelId, instanceId)));

    public EltadorResult RemoveModelInstanceFromEntityGroup(long entityGroupId, uint modelId, uint instanceId) =>
        WithGroup(EntityGroups, entityGroupId, s => s.Remove(new ModelEntityId(modelId, instanceId)));

    public EltadorResult AddModelInstancesToEntityGroup(long entityGroupId, IEnumerable<ModelEntityId> instances, out EltadorResult[] results)
    {
        results = instances.Select(i => AddModelInstanceToEntityGroup(entityGroupId, i.ModelId, i.InstanceId)).ToArray();
        return results.All(r => r == EltadorResult.OK) ? EltadorResult.OK : EltadorResult.Error;
    }

    public EltadorResult RemoveModelInstancesFromEntityGroup(long entityGroupId, IEnumerable<ModelEntityId> instances, out EltadorResult[] results)
    {
        results = instances.Select(i => RemoveModelInstanceFromEntityGroup(entityGroupId, i.ModelId, i.InstanceId)).ToArray();
        return results.All(r => r == EltadorResult.OK) ? EltadorResult.OK : EltadorResult.Error;
    }

    public EltadorResult AddPlaceholderInstancesToEntityGroup(long entityGroupId, IEnumerable<ModelEntityId> instances, out EltadorResult[] results)
    {
        results = instances.Select(i => WithGroup(PlaceholderEntityGroups, entityGroupId, s => s.Add(i))).ToArray();
        return results.All(r => r == EltadorResult.OK) ? EltadorResult.OK : EltadorResult.Error;
    }

    /// <summary>The box around the model instances of the group (or of all ungrouped instances for an unknown group).</summary>
    public Task<EntityGroupBoundingBoxResult> GetEntityGroupBoundingBox(long entityGroupId)
    {
        IEnumerable<(int ModelId, int InstanceId)> keys;
        if (EntityGroups.TryGetValue(entityGroupId, out var group))
        {
            lock (group) keys = group.Select(g => ((int)g.ModelId, (int)g.InstanceId)).ToList();
        }
        else
        {
            var grouped = EntityGroups.Values.SelectMany(g => { lock (g) return g.ToList(); })
                .Select(g => ((int)g.ModelId, (int)g.InstanceId)).ToHashSet();
            keys = ModelInstances.Keys.Where(k => !grouped.Contains(k)).ToList();
        }

        var points = new List<vec3>();
        foreach (var key in keys)
        {
            if (!ModelInstances.TryGetValue(key, out var p) || !Models.TryGetValue(key.ModelId, out var model)) continue;
            var m = p.ToMatrix();
            points.AddRange(model.Vertices.Select(v => new vec3(m * new vec4(v, 1))));
        }

        if (points.Count == 0)
            return Task.FromResult(new EntityGroupBoundingBoxResult(EltadorResult.NotFound, default));
        var min = new vec3(points.Min(v => v.x), points.Min(v => v.y), points.Min(v => v.z));
        var max = new vec3(points.Max(v => v.x), points.Max(v => v.y), points.Max(v => v.z));
        return Task.FromResult(new EntityGroupBoundingBoxResult(EltadorResult.OK, new BoundingBox(min, max)));
    }

    // ---------------------------------------------------------------- placeholders
    public EltadorResult CreatePlaceholderModel(uint placeholderId, PlaceholderData data)
    {
        if (data == null) return EltadorResult.NullObject;
        return PlaceholderModels.TryAdd(placeholderId, data) ? EltadorResult.OK : EltadorResult.Error;
    }

    public EltadorResult RemovePlaceholderModel(uint placeholderId)
    {
        foreach (var key in PlaceholderInstances.Keys.Where(k => k.PlaceholderId == placeholderId).ToList())
            PlaceholderInstances.TryRemove(key, out _);
        return PlaceholderModels.TryRemove(placeholderId, out _) ? EltadorResult.OK : EltadorResult.NotFound;
    }

    public EltadorResult AddPlaceholderInstance(uint placeholderId, uint instanceId, PlaceholderTransformation transformation)
    {
        if (!PlaceholderModels.ContainsKey(placeholderId)) return EltadorResult.NotFound;
        var p = PlaceholderInstanceParams.CreateDefault();
        p.Transformation = transformation;
        PlaceholderInstances[(placeholderId, instanceId)] = p;
        return EltadorResult.OK;
    }

    public EltadorResult RemovePlaceholderInstance(uint placeholderId, uint instanceId) =>
        PlaceholderInstances.TryRemove((placeholderId, instanceId), out _) ? EltadorResult.OK : EltadorResult.NotFound;

    public EltadorResult AddPlaceholderInstances(IEnumerable<(ModelEntityId Id, PlaceholderInstanceParams Params)> instances, out EltadorResult[] results)
    {
        results = instances.Select(i =>
        {
            if (!PlaceholderModels.ContainsKey(i.Id.ModelId)) return EltadorResult.NotFound;
            PlaceholderInstances[(i.Id.ModelId, i.Id.InstanceId)] = i.Params;
            return EltadorResult.OK;
        }).ToArray();
        return results.All(r => r == EltadorResult.OK) ? EltadorResult.OK : EltadorResult.Error;
    }

    public EltadorResult RemovePlaceholderInstances(IEnumerable<ModelEntityId> instances, out EltadorResult[] results)
    {
        results = instances.Select(i => RemovePlaceholderInstance(i.ModelId, i.InstanceId)).ToArray();
        return results.All(r => r == EltadorResult.OK) ? EltadorResult.OK : EltadorResult.Error;
    }

    public EltadorResult RemoveAllPlaceholders()
    {
        PlaceholderInstances.Clear();
        PlaceholderModels.Clear();
        return EltadorResult.OK;
    }

    public EltadorResult GetPlaceholderTransformation(uint placeholderId, uint instanceId, out mat4 transformation)
    {
        if (PlaceholderInstances.TryGetValue((placeholderId, instanceId), out var p))
        {
            transformation = ToFloat(p.Transformation.ToMatrix());
            return EltadorResult.OK;
        }
        transformation = mat4.Identity;
        return EltadorResult.NotFound;
    }

    public EltadorResult EnterPlaceholderEditMode(uint placeholderId, uint instanceId, PlaceholderEditKind editKind)
    {
        if (!PlaceholderInstances.ContainsKey((placeholderId, instanceId))) return EltadorResult.NotFound;
        PlaceholderEditMode = (placeholderId, instanceId, editKind);
        return EltadorResult.OK;
    }

    public EltadorResult LeavePlaceholderEditMode()
    {
        PlaceholderEditMode = null;
        return EltadorResult.OK;
    }

    public EltadorResult CancelCurrentPlaceholderTransformation(mat4 originalTransformation)
    {
        if (PlaceholderEditMode is not { } mode) return EltadorResult.Error;
        SetPlaceholderTransformation(mode.PlaceholderId, mode.InstanceId, originalTransformation);
        foreach (var callback in Snapshot(_placeholderStatusCallbacks))
            callback(mode.PlaceholderId, mode.InstanceId, EltadorAPI.PlaceholderTransformationOperationChange.Cancel);
        return EltadorResult.OK;
    }

    public EltadorResult SetPlaceholderRotationSnapping(float snapIncrementDegrees) { PlaceholderRotationSnapping = snapIncrementDegrees; return EltadorResult.OK; }
    public EltadorResult SetMinimalPlaceholderScale(float minimalScale) { MinimalPlaceholderScale = minimalScale; return EltadorResult.OK; }

    public EltadorResult SetOnPlaceholderTransformedCallback(PlaceholderTransformedCallback callback, out IDisposable subscription)
    {
        subscription = Subscribe(_placeholderTransformedCallbacks, callback);
        return EltadorResult.OK;
    }

    public EltadorResult SetOnPlaceholderTransformationStatusChangedCallback(PlaceholderTransformationStatusChangedCallback callback, out IDisposable subscription)
    {
        subscription = Subscribe(_placeholderStatusCallbacks, callback);
        return EltadorResult.OK;
    }

    private void SetPlaceholderTransformation(uint placeholderId, uint instanceId, mat4 m)
    {
        if (!PlaceholderInstances.TryGetValue((placeholderId, instanceId), out var p)) return;
        p.Transformation = new PlaceholderTransformation
        {
            Translation = [m.m30, m.m31, m.m32],
            RotationScale = [m.m00, m.m01, m.m02, m.m10, m.m11, m.m12, m.m20, m.m21, m.m22],
        };
        PlaceholderInstances[(placeholderId, instanceId)] = p;
    }

    private static mat4 ToFloat(dmat4 m)
    {
        var r = mat4.Identity;
        r.m00 = (float)m.m00; r.m01 = (float)m.m01; r.m02 = (float)m.m02; r.m03 = (float)m.m03;
        r.m10 = (float)m.m10; r.m11 = (float)m.m11; r.m12 = (float)m.m12; r.m13 = (float)m.m13;
        r.m20 = (float)m.m20; r.m21 = (float)m.m21; r.m22 = (float)m.m22; r.m23 = (float)m.m23;
        r.m30 = (float)m.m30; r.m31 = (float)m.m31; r.m32 = (float)m.m32; r.m33 = (float)m.m33;
        return r;
    }

    private List<T> Snapshot<T>(List<T> list) { lock (_gate) return [.. list]; }

    // ---------------------------------------------------------------- interaction
    public EltadorResult SetOnEntityInteractionCallback(SceneEntityType entityType, long entityGroupId, uint maxId,
        EntityInteractionCallback callback, out IDisposable subscription)
    {
        subscription = Subscribe(_entityCallbacks, (entityType, entityGroupId, maxId, callback));
        return EltadorResult.OK;
    }

    public EltadorResult SetOnPlaceholderPlacedCallback(PlaceholderPlacedCallback callback, out IDisposable subscription)
    {
        subscription = Subscribe(_placeholderPlacedCallbacks, callback);
        return EltadorResult.OK;
    }

    public EltadorResult SetOnDragSelectionUpdateCallback(SceneEntityType entityType, long entityGroupId, uint maxId,
        DragSelectionUpdateCallback callback, out IDisposable subscription)
    {
        subscription = Subscribe(_dragSelectionCallbacks, (entityType, entityGroupId, callback));
        return EltadorResult.OK;
    }

    public EltadorResult SetOnAreaSelectionStateChangedCallback(Action<bool> callback, out IDisposable subscription)
    {
        subscription = Subscribe(_areaSelectionStateCallbacks, callback);
        return EltadorResult.OK;
    }

    public EltadorResult SetOnAreaSelectionChangedCallback(Action callback, out IDisposable subscription)
    {
        subscription = Subscribe(_areaSelectionCallbacks, callback);
        return EltadorResult.OK;
    }

    public EltadorResult SetVisualEffect(RendererInstanceId instanceId, IVisualEffect? effect)
    {
        if (effect is null) VisualEffects.TryRemove(instanceId, out _);
        else VisualEffects[instanceId] = effect;
        return EltadorResult.OK;
    }

    public EltadorResult SetVisualEffects(IEnumerable<RendererInstanceId> instanceIds, IVisualEffect? effect)
    {
        foreach (var id in instanceIds) SetVisualEffect(id, effect);
        return EltadorResult.OK;
    }

    public EltadorResult EnterSingleAssetPlacementMode(uint placeholderId)
    {
        if (!PlaceholderModels.ContainsKey(placeholderId)) return EltadorResult.NotFound;
        InteractionMode = $"SingleAssetPlacement:{placeholderId}";
        return EltadorResult.OK;
    }

    public EltadorResult LeaveSingleAssetPlacementMode() => LeaveMode("SingleAssetPlacement");
    public EltadorResult EnterMultiAssetPlacementMode() { InteractionMode = "MultiAssetPlacement"; return EltadorResult.OK; }
    public EltadorResult LeaveMultiAssetPlacementMode() => LeaveMode("MultiAssetPlacement");
    public EltadorResult EnterDragAreaSelectionMode() { InteractionMode = "DragAreaSelection"; return EltadorResult.OK; }
    public EltadorResult LeaveDragAreaSelectionMode() => LeaveMode("DragAreaSelection");

    private EltadorResult LeaveMode(string mode)
    {
        if (InteractionMode?.StartsWith(mode, StringComparison.Ordinal) != true) return EltadorResult.Error;
        InteractionMode = null;
        return EltadorResult.OK;
    }

    public EltadorResult SetAssetAreaSelectionMethod(MultiAssetPlacementAreaSelectionMethod method) { AreaSelectionMethod = method; return EltadorResult.OK; }
    public EltadorResult SetRectangleSelectionWidth(float width) { RectangleSelectionWidth = width; return EltadorResult.OK; }

    public GroupTranslationDirection GroupTranslationDirection { get; private set; }
    public vec3? GroupRotationMarker { get; private set; }
    public int CancelledGroupTranslations { get; private set; }

    public EltadorResult SetGroupTranslationDirection(GroupTranslationDirection direction) { GroupTranslationDirection = direction; return EltadorResult.OK; }
    public EltadorResult ShowGroupRotationMarker(vec3 pivot) { GroupRotationMarker = pivot; return EltadorResult.OK; }
    public EltadorResult HideGroupRotationMarker() { GroupRotationMarker = null; return EltadorResult.OK; }
    public EltadorResult CancelGroupTranslation() { CancelledGroupTranslations++; return EltadorResult.OK; }

    /// <summary>The selected area for multi placement (set by SimulateAreaSelection); null when cleared.</summary>
    public (vec2 Min, vec2 Max)? SelectionArea { get; private set; }

    public EltadorResult ClearMultiAssetPlacementSelectionArea()
    {
        SelectionArea = null;
        foreach (var callback in Snapshot(_areaSelectionCallbacks)) callback();
        return EltadorResult.OK;
    }

    /// <summary>Distributes the placeholders over the selected area: a grid (Distributed) or seeded random points (Random).</summary>
    public Task<AssetDistributionResult> GenerateAssetDistributionAsync(MultiAssetPlacementDistributionType distribution,
        IEnumerable<uint> placeholderIds, float density, bool randomRotation)
    {
        var ids = placeholderIds.ToArray();
        if (SelectionArea is not { } area || ids.Length == 0 || density <= 0)
            return Task.FromResult(new AssetDistributionResult(EltadorResult.Fail, null, "No selection area"));

        vec2 size = area.Max - area.Min;
        int count = Math.Max(1, (int)Math.Round(size.x * size.y * density));
        var random = new Random(HashCode.Combine(area.Min.x, area.Min.y, area.Max.x, area.Max.y, count));
        int columns = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(count)));
        var items = new List<AssetDistributionItem>(count);
        for (int i = 0; i < count; i++)
        {
            vec2 p = distribution == MultiAssetPlacementDistributionType.Distributed
                ? area.Min + new vec2((i % columns + 0.5f) / columns * size.x, (i / columns + 0.5f) / columns * size.y)
                : area.Min + new vec2((float)random.NextDouble() * size.x, (float)random.NextDouble() * size.y);
            float angle = randomRotation ? (float)(random.NextDouble() * 2 * Math.PI) : 0f;
            float c = MathF.Cos(angle), s = MathF.Sin(angle);
            items.Add(new AssetDistributionItem(ids[i % ids.Length], new PlaceholderTransformation
            {
                Translation = [p.x, p.y, 0],
                RotationScale = [c, s, 0, -s, c, 0, 0, 0, 1],
            }));
        }
        return Task.FromResult(new AssetDistributionResult(EltadorResult.OK, items, null));
    }

    public EltadorResult DecomposeTransformationMatrix(mat4 transformation, out vec3 translation, out vec3 rotation, out vec3 scale)
    {
        translation = new vec3(transformation.m30, transformation.m31, transformation.m32);
        var c0 = new vec3(transformation.m00, transformation.m01, transformation.m02);
        var c1 = new vec3(transformation.m10, transformation.m11, transformation.m12);
        var c2 = new vec3(transformation.m20, transformation.m21, transformation.m22);
        scale = new vec3(c0.Length, c1.Length, c2.Length);
        if (scale.x == 0 || scale.y == 0 || scale.z == 0)
        {
            rotation = vec3.Zero;
            return EltadorResult.Error;
        }
        c0 /= scale.x; c1 /= scale.y; c2 /= scale.z;
        // Euler angles (x, y, z) in degrees for R = Rz * Ry * Rx.
        float ry = MathF.Asin(Math.Clamp(-c0.z, -1f, 1f));
        float rx = MathF.Atan2(c1.z, c2.z);
        float rz = MathF.Atan2(c0.y, c0.x);
        rotation = new vec3(rx, ry, rz) * (180f / MathF.PI);
        return EltadorResult.OK;
    }

    public EltadorResult ComposeTransformationMatrix(vec3 translation, vec3 rotation, vec3 scale, out mat4 matrix)
    {
        // The rotation comes in degrees, as the caller's fields hold it.
        rotation *= MathF.PI / 180f;
        float cx = MathF.Cos(rotation.x), sx = MathF.Sin(rotation.x);
        float cy = MathF.Cos(rotation.y), sy = MathF.Sin(rotation.y);
        float cz = MathF.Cos(rotation.z), sz = MathF.Sin(rotation.z);
        var m = mat4.Identity;
        // columns of Rz * Ry * Rx, scaled
        m.m00 = cz * cy * scale.x; m.m01 = sz * cy * scale.x; m.m02 = -sy * scale.x;
        m.m10 = (cz * sy * sx - sz * cx) * scale.y; m.m11 = (sz * sy * sx + cz * cx) * scale.y; m.m12 = cy * sx * scale.y;
        m.m20 = (cz * sy * cx + sz * sx) * scale.z; m.m21 = (sz * sy * cx - cz * sx) * scale.z; m.m22 = cy * cx * scale.z;
        m.m30 = translation.x; m.m31 = translation.y; m.m32 = translation.z;
        matrix = m;
        return EltadorResult.OK;
    }

    // ---- the user in the viewport ----

    /// <summary>Acts as the mouse on an entity: the callbacks registered for its type (and group, where the entity is grouped) get the event.</summary>
    public void SimulateEntityInteraction(SceneEntityType entityType, uint modelId, uint instanceId, EntityInteractionEventKind kind,
        EltadorAPI.EntityMouseInteractionMouseButton clickedButtons = EltadorAPI.EntityMouseInteractionMouseButton.None)
    {
        var parameters = new EltadorAPI.EntityMouseInteractionParams { ClickedMouseButtons = clickedButtons };
        var id = new ModelEntityId(modelId, instanceId);
        foreach (var (type, groupId, maxId, callback) in Snapshot(_entityCallbacks))
        {
            if (type != entityType || modelId > maxId) continue;
            bool grouped = (EntityGroups.TryGetValue(groupId, out var g) && g.Contains(id))
                || (PlaceholderEntityGroups.TryGetValue(groupId, out var pg) && pg.Contains(id));
            if (!grouped && EntityGroups.Values.Any(x => x.Contains(id))) continue;
            callback(entityType, modelId, instanceId, kind, ref parameters);
        }
    }

    /// <summary>Acts as the user placing a placeholder in single-asset placement mode.</summary>
    public void SimulatePlaceholderPlaced(uint placeholderId, uint instanceCount, PlaceholderTransformation transformation)
    {
        foreach (var callback in Snapshot(_placeholderPlacedCallbacks)) callback(placeholderId, instanceCount, transformation);
    }

    /// <summary>Acts as the user moving a placeholder with the gizmo.</summary>
    public void SimulatePlaceholderTransformation(uint placeholderId, uint instanceId, mat4 transformation)
    {
        foreach (var callback in Snapshot(_placeholderStatusCallbacks))
            callback(placeholderId, instanceId, EltadorAPI.PlaceholderTransformationOperationChange.Begin);
        SetPlaceholderTransformation(placeholderId, instanceId, transformation);
        foreach (var callback in Snapshot(_placeholderTransformedCallbacks)) callback(placeholderId, instanceId, transformation);
        foreach (var callback in Snapshot(_placeholderStatusCallbacks))
            callback(placeholderId, instanceId, EltadorAPI.PlaceholderTransformationOperationChange.End);
    }

    /// <summary>Acts as the user drawing a selection area for multi-asset placement.</summary>
    public void SimulateAreaSelection(vec2 min, vec2 max)
    {
        foreach (var callback in Snapshot(_areaSelectionStateCallbacks)) callback(true);
        SelectionArea = (min, max);
        foreach (var callback in Snapshot(_areaSelectionCallbacks)) callback();
        foreach (var callback in Snapshot(_areaSelectionStateCallbacks)) callback(false);
    }

    /// <summary>Acts as the user drag-selecting entities: the registered callbacks get the ids as native memory.</summary>
    public void SimulateDragSelection(SceneEntityType entityType, ScreenAreaSelectionEvent selectionEvent, IReadOnlyList<ModelEntityId> selected)
    {
        var pointer = System.Runtime.InteropServices.Marshal.AllocHGlobal(Math.Max(1, selected.Count * 8));
        try
        {
            for (int i = 0; i < selected.Count; i++)
            {
                System.Runtime.InteropServices.Marshal.WriteInt32(pointer, i * 8, (int)selected[i].ModelId);
                System.Runtime.InteropServices.Marshal.WriteInt32(pointer, i * 8 + 4, (int)selected[i].InstanceId);
            }
            foreach (var (type, _, callback) in Snapshot(_dragSelectionCallbacks))
                if (type == entityType) callback(selectionEvent, selected.Count, pointer);
        }
        finally
        {
            System.Runtime.InteropServices.Marshal.FreeHGlobal(pointer);
        }
    }

    /// <summary>Acts as the user adding a keyframe with the renderer's own video path tool.</summary>
    public void SimulateKeyframeCreatedInteractively()
    {
        int index;
        lock (_gate)
        {
            Keyframes.Add(KeyframeFromCamera(Camera, Keyframes.Count));
            index = Keyframes.Count - 1;
            EnteredKeyframeIndex = index;
        }
        foreach (var callback in Snapshot(_keyframeCreatedCallbacks)) callback((uint)index);
    }

    /// <summary>Acts as the user clicking a keyframe of the path in the viewport.</summary>
    public void SimulateKeyframeEnteredInteractively(int index)
    {
        if (EnterKeyframeAt(index) != EltadorResult.OK) return;
        foreach (var callback in Snapshot(_keyframeEnteredCallbacks)) callback((uint)index);
    }

    // ---------------------------------------------------------------- capture
    public EltadorResult StartVideoPreview(int startKeyframeIndex, int endKeyframeIndex, Action<int> onFinished)
    {
        if (Keyframes.Count < 2) return EltadorResult.Error;
        if (Interlocked.CompareExchange(ref _previewFinished, onFinished, null) != null) return EltadorResult.Error;
        return EltadorResult.OK;
    }

    /// <summary>Lets a running preview come to its end by itself.</summary>
    public void CompleteVideoPreview() => Interlocked.Exchange(ref _previewFinished, null)?.Invoke((int)EltadorResult.OK);

    public EltadorResult StopCapturing()
    {
        var finished = Interlocked.Exchange(ref _previewFinished, null);
        finished?.Invoke((int)EltadorResult.Canceled);
        return finished != null ? EltadorResult.OK : EltadorResult.NotFound;
    }

    /// <summary>Writes the standalone (a placeholder viewer page with the scene summary) into the target folder.</summary>
    public EltadorResult StartCreateStandalone(string targetDirectory, string standaloneName, StandaloneMode mode, StandaloneCreatedCallback onFinished)
    {
        try
        {
            Directory.CreateDirectory(targetDirectory);
            string file = Path.Combine(targetDirectory, standaloneName + (mode == StandaloneMode.Web ? ".html" : ".exe"));
            File.WriteAllText(file, $"Eltador standalone '{standaloneName}': {Models.Count} models, {ModelInstances.Count} instances, {Lights.Count} lights");
            onFinished?.Invoke((int)EltadorResult.OK, file);
            return EltadorResult.OK;
        }
        catch (IOException ex)
        {
            onFinished?.Invoke((int)EltadorResult.Error, ex.Message);
            return EltadorResult.Error;
        }
    }

    /// <summary>Fills the host memory with a blank picture of its size (there is no engine to draw the scene).</summary>
    public EltadorResult StartHostMemoryScreenshotCapturing(LayeredHostMemory hostMemory, Action<EltadorResult> onFinished)
    {
        if (hostMemory == null) return EltadorResult.NullObject;
        var bytes = hostMemory.sceneRGBA.Span;
        for (int i = 0; i + 3 < bytes.Length; i += 4)
        {
            bytes[i] = 230; bytes[i + 1] = 230; bytes[i + 2] = 230; bytes[i + 3] = 255;
        }
        RenderedFrames++;
        onFinished?.Invoke(EltadorResult.OK);
        return EltadorResult.OK;
    }

    /// <summary>A blank placeholder picture of the requested size, as a capture of the viewport would give.</summary>
    public static SKBitmap CreateBlankCapture(int width, int height)
    {
        var bitmap = new SKBitmap(Math.Max(1, width), Math.Max(1, height), SKColorType.Rgba8888, SKAlphaType.Premul);
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(new SKColor(230, 230, 230));
        return bitmap;
    }

    // ---------------------------------------------------------------- video editor
    private static Keyframe KeyframeFromCamera(EltadorAPI.CameraParams camera, int index) => new()
    {
        position = camera.Position,
        orientation = camera.Orientation,
    };

    /// <summary>The keyframe with its effective values: timestamps spread evenly between pinned ones over the path
    /// duration, other values taken from the keyframe or the nearest earlier one that sets them.</summary>
    private Keyframe WithEffectiveValues(int index)
    {
        var k = Keyframes[index];
        int count = Keyframes.Count;
        float total = VideoPathParams.totalDurationSeconds;
        if (k.hasTimestamp) k.effectiveTimestampSeconds = k.timestampSeconds;
        else if (count <= 1) k.effectiveTimestampSeconds = 0;
        else
        {
            int prev = index - 1; while (prev >= 0 && !Keyframes[prev].hasTimestamp) prev--;
            int next = index + 1; while (next < count && !Keyframes[next].hasTimestamp) next++;
            float t0 = prev >= 0 ? Keyframes[prev].timestampSeconds : 0f;
            float t1 = next < count ? Keyframes[next].timestampSeconds : total;
            int i0 = prev >= 0 ? prev : 0, i1 = next < count ? next : count - 1;
            k.effectiveTimestampSeconds = i1 == i0 ? t0 : t0 + (t1 - t0) * (index - i0) / (i1 - i0);
        }
        k.effectiveTimeOfDayHours = Nearest(index, f => f.hasTimeOfDay, f => f.timeOfDayHours, TimeData.hour);
        k.effectiveFieldOfView = Nearest(index, f => f.hasFieldOfView, f => f.fieldOfView, -1f);
        k.effectiveFocalDistance = Nearest(index, f => f.hasFocalDistance, f => f.focalDistance, -1f);
        return k;
    }

    private float Nearest(int index, Func<Keyframe, bool> has, Func<Keyframe, float> value, float fallback)
    {
        for (int i = index; i >= 0; i--)
            if (has(Keyframes[i])) return value(Keyframes[i]);
        return fallback;
    }

    private const int VideoPathFormatVersion = 1;

    /// <summary>The path as bytes: version, path parameters, keyframe count, then each keyframe's fields.</summary>
    private static byte[] WriteVideoPath(VideoPathParams parameters, IReadOnlyList<Keyframe> keyframes)
    {
        using var stream = new MemoryStream();
        using (var w = new BinaryWriter(stream))
        {
            w.Write(VideoPathFormatVersion);
            w.Write(parameters.totalDurationSeconds); w.Write(parameters.shakyCam); w.Write(parameters.easingInOut);
            w.Write(keyframes.Count);
            foreach (var k in keyframes)
            {
                w.Write(k.position.x); w.Write(k.position.y); w.Write(k.position.z);
                w.Write(k.orientation.x); w.Write(k.orientation.y); w.Write(k.orientation.z); w.Write(k.orientation.w);
                w.Write(k.hasTimestamp); w.Write(k.timestampSeconds);
                w.Write(k.hasTimeOfDay); w.Write(k.timeOfDayHours);
                w.Write(k.hasFieldOfView); w.Write(k.fieldOfView);
                w.Write(k.hasFocalDistance); w.Write(k.focalDistance);
            }
        }
        return stream.ToArray();
    }

    private static (VideoPathParams, List<Keyframe>) ReadVideoPath(byte[] bytes)
    {
        using var r = new BinaryReader(new MemoryStream(bytes));
        if (r.ReadInt32() != VideoPathFormatVersion) throw new InvalidDataException("Unknown video path format.");
        var parameters = new VideoPathParams { totalDurationSeconds = r.ReadSingle(), shakyCam = r.ReadBoolean(), easingInOut = r.ReadBoolean() };
        int count = r.ReadInt32();
        if (count < 0) throw new InvalidDataException("Invalid keyframe count.");
        var keyframes = new List<Keyframe>(count);
        for (int i = 0; i < count; i++)
        {
            var k = new Keyframe
            {
                position = new vec3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
                orientation = new quat(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
            };
            k.hasTimestamp = r.ReadBoolean(); k.timestampSeconds = r.ReadSingle();
            k.hasTimeOfDay = r.ReadBoolean(); k.timeOfDayHours = r.ReadSingle();
            k.hasFieldOfView = r.ReadBoolean(); k.fieldOfView = r.ReadSingle();
            k.hasFocalDistance = r.ReadBoolean(); k.focalDistance = r.ReadSingle();
            keyframes.Add(k);
        }
        return (parameters, keyframes);
    }

    public EltadorResult SetVideopath(byte[] pathBytes)
    {
        lock (_gate)
        {
            if (pathBytes == null || pathBytes.Length == 0)
            {
                Keyframes.Clear();
                EnteredKeyframeIndex = -1;
                return EltadorResult.OK;
            }
            try
            {
                var (parameters, keyframes) = ReadVideoPath(pathBytes);
                Keyframes.Clear();
                EnteredKeyframeIndex = -1;
                VideoPathParams = parameters;
                Keyframes.AddRange(keyframes);
                return EltadorResult.OK;
            }
            catch (Exception ex) when (ex is InvalidDataException or EndOfStreamException)
            {
                return EltadorResult.Error;
            }
        }
    }

    public EltadorResult GetVideopath(out byte[] pathBytes)
    {
        lock (_gate)
            pathBytes = Keyframes.Count == 0 ? [] : WriteVideoPath(VideoPathParams, Keyframes);
        return EltadorResult.OK;
    }

    public EltadorResult GetVideoPathParameters(ref VideoPathParams videoPathParams) { videoPathParams = VideoPathParams; return EltadorResult.OK; }
    public EltadorResult SetVideoPathParameters(ref VideoPathParams videoPathParams) { VideoPathParams = videoPathParams; return EltadorResult.OK; }

    public EltadorResult GetVideoPathKeyframeCount(out uint keyframesCount) { lock (_gate) keyframesCount = (uint)Keyframes.Count; return EltadorResult.OK; }

    public EltadorResult GetKeyframeAt(int index, ref Keyframe keyframe)
    {
        lock (_gate)
        {
            if (index < 0 || index >= Keyframes.Count) return EltadorResult.NotFound;
            keyframe = WithEffectiveValues(index);
            return EltadorResult.OK;
        }
    }

    /// <summary>A negative index appends.</summary>
    public EltadorResult CreateKeyframe(ref Keyframe keyframe, int index)
    {
        lock (_gate)
        {
            if (index < 0 || index >= Keyframes.Count) Keyframes.Add(keyframe);
            else Keyframes.Insert(index, keyframe);
            return EltadorResult.OK;
        }
    }

    public EltadorResult UpdateKeyframe(ref Keyframe keyframe, int index)
    {
        lock (_gate)
        {
            if (index < 0 || index >= Keyframes.Count) return EltadorResult.NotFound;
            Keyframes[index] = keyframe;
            return EltadorResult.OK;
        }
    }

    public EltadorResult DeleteKeyframeAt(int index)
    {
        lock (_gate)
        {
            if (index < 0 || index >= Keyframes.Count) return EltadorResult.NotFound;
            Keyframes.RemoveAt(index);
            if (EnteredKeyframeIndex == index) EnteredKeyframeIndex = -1;
            else if (EnteredKeyframeIndex > index) EnteredKeyframeIndex--;
            return EltadorResult.OK;
        }
    }

    public EltadorResult GetEnteredKeyframe(out int index)
    {
        index = EnteredKeyframeIndex;
        return index >= 0 ? EltadorResult.OK : EltadorResult.NotFound;
    }

    /// <summary>Entering a keyframe moves the camera to it.</summary>
    public EltadorResult EnterKeyframeAt(int index)
    {
        lock (_gate)
        {
            if (index < 0 || index >= Keyframes.Count) return EltadorResult.NotFound;
            EnteredKeyframeIndex = index;
            var keyframe = Keyframes[index];
            var camera = Camera;
            camera.Position = keyframe.position;
            camera.Orientation = keyframe.orientation;
            Camera = camera;
            return EltadorResult.OK;
        }
    }

    public EltadorResult LeaveKeyframe() { EnteredKeyframeIndex = -1; return EltadorResult.OK; }
    public EltadorResult GetVideoEditorState(out bool visible) { visible = IsVideoPathVisible; return EltadorResult.OK; }
    public EltadorResult SetVideoEditorState(bool visible) { IsVideoPathVisible = visible; return EltadorResult.OK; }
    public EltadorResult ShowGridLines(bool visible) { AreGridLinesShown = visible; return EltadorResult.OK; }

    public EltadorResult RegisterOnKeyframeCreatedInteractivelyCallback(Action<uint> callback, out IDisposable subscription)
    {
        subscription = Subscribe(_keyframeCreatedCallbacks, callback);
        return EltadorResult.OK;
    }

    public EltadorResult RegisterOnKeyframeEnteredInteractivelyCallback(Action<uint> callback, out IDisposable subscription)
    {
        subscription = Subscribe(_keyframeEnteredCallbacks, callback);
        return EltadorResult.OK;
    }

    // ---------------------------------------------------------------- camera, sun, settings
    public EltadorResult GetCamera(out EltadorAPI.CameraParams cameraParams) { cameraParams = Camera; return EltadorResult.OK; }

    /// <summary>Only the fields the parameters define are taken over.</summary>
    public EltadorResult SetCamera(ref readonly EltadorAPI.CameraParams cameraParams, CameraTransitionFlags flags = CameraTransitionFlags.None)
    {
        Camera = Camera.MergeFrom(cameraParams);
        LastCameraTransition = flags;
        return EltadorResult.OK;
    }

    public EltadorResult GetDate(out EltadorAPI.TimeData timeData) { timeData = TimeData; return EltadorResult.OK; }
    public EltadorResult SetFullDate(ref readonly EltadorAPI.TimeData timeData) { TimeData = WithSunOfDate(timeData); return EltadorResult.OK; }

    /// <summary>In date mode the sun's direction (x east, y up, -z north) for the date and place (degrees): the declination
    /// from the day of the year and the hour angle from the solar time.</summary>
    private static EltadorAPI.TimeData WithSunOfDate(EltadorAPI.TimeData t)
    {
        if (t.sunMode != EltadorAPI.SunMode.SUN_MODE_DATE) return t;
        double declination = 23.44 * Math.PI / 180 * Math.Sin(2 * Math.PI * (284 + new DateTime(t.year, t.month, t.day).DayOfYear) / 365);
        double hourAngle = (t.hour - t.diffHoursToGMT + t.longitude / 15 - 12) * 15 * Math.PI / 180;
        double latitude = t.latitude * Math.PI / 180;
        t.sunX = (float)(-Math.Cos(declination) * Math.Sin(hourAngle));
        t.sunY = (float)(Math.Sin(latitude) * Math.Sin(declination) + Math.Cos(latitude) * Math.Cos(declination) * Math.Cos(hourAngle));
        t.sunZ = (float)(Math.Sin(latitude) * Math.Cos(declination) * Math.Cos(hourAngle) - Math.Cos(latitude) * Math.Sin(declination));
        return t;
    }

    public EltadorResult SetSettingsValue(string name, string value)
    {
        if (string.IsNullOrWhiteSpace(name)) return EltadorResult.Error;
        Settings[name] = value;
        return EltadorResult.OK;
    }

    public EltadorResult GetSettingsValue(string name, out string value) =>
        Settings.TryGetValue(name, out value!) ? EltadorResult.OK : EltadorResult.NotFound;

    /// <summary>A console command "name value..." sets the setting; the command is also kept.</summary>
    public EltadorResult ExecuteConsoleCommand(string command, bool echo)
    {
        if (string.IsNullOrWhiteSpace(command)) return EltadorResult.Error;
        lock (_gate) ConsoleCommands.Add(command);
        var parts = command.Trim().Split(' ', 2);
        Settings[parts[0]] = parts.Length > 1 ? parts[1] : string.Empty;
        return EltadorResult.OK;
    }

    // ---------------------------------------------------------------- annotations, selection, rpc, update indicator
    public EltadorResult AddAnnotation(Annotation annotation)
    {
        if (annotation == null) return EltadorResult.NullObject;
        Annotations[annotation.Id] = annotation;
        return EltadorResult.OK;
    }

    public EltadorResult RemoveAnnotation(int id) => Annotations.TryRemove(id, out _) ? EltadorResult.OK : EltadorResult.NotFound;
    public EltadorResult RemoveAllAnnotations() { Annotations.Clear(); return EltadorResult.OK; }

    public EltadorResult DeactivateAllSelectionEffects()
    {
        SelectionEffectsActive = false;
        VisualEffects.Clear();
        return EltadorResult.OK;
    }

    public EltadorResult GetRpcMappings(out Dictionary<string, RpcApiMapping> mappings)
    {
        lock (_gate) mappings = new Dictionary<string, RpcApiMapping>(RpcMappings);
        return EltadorResult.OK;
    }

    public IReadOnlyList<Eltador.SceneModel.Scene.View> Views { get; private set; } = [];

    public EltadorResult SetViews(IReadOnlyList<Eltador.SceneModel.Scene.View> views)
    {
        Views = views?.ToArray() ?? [];
        return EltadorResult.OK;
    }

    public EltadorResult ShowUpdateIndicator(bool show) { IsUpdateIndicatorShown = show; return EltadorResult.OK; }

    // ---------------------------------------------------------------- intersection, footprint, building performance
    /// <summary>Instances of other groups whose boxes overlap the box of the given group.</summary>
    public async Task<IntersectionQueryResult> QueryIntersectionsOfGroup(long entityGroupId)
    {
        var box = await GetEntityGroupBoundingBox(entityGroupId);
        if (box.Result != EltadorResult.OK)
            return new IntersectionQueryResult(box.Result, [], []);
        var hits = new List<ModelEntityId>();
        EntityGroups.TryGetValue(entityGroupId, out var own);
        foreach (var (key, p) in ModelInstances)
        {
            var id = new ModelEntityId((uint)key.ModelId, (uint)key.InstanceId);
            if (own != null && own.Contains(id)) continue;
            if (!Models.TryGetValue(key.ModelId, out var model) || model.Vertices.Count == 0) continue;
            var m = p.ToMatrix();
            var pts = model.Vertices.Select(v => new vec3(m * new vec4(v, 1))).ToList();
            var min = new vec3(pts.Min(v => v.x), pts.Min(v => v.y), pts.Min(v => v.z));
            var max = new vec3(pts.Max(v => v.x), pts.Max(v => v.y), pts.Max(v => v.z));
            if (min.x <= box.BoundingBox.Max.x && max.x >= box.BoundingBox.Min.x && min.y <= box.BoundingBox.Max.y
                && max.y >= box.BoundingBox.Min.y && min.z <= box.BoundingBox.Max.z && max.z >= box.BoundingBox.Min.z)
                hits.Add(id);
        }
        return new IntersectionQueryResult(EltadorResult.OK, hits, []);
    }

    /// <summary>The outlines (top view) of all model instances, one closed path per instance box.</summary>
    public Task<FootprintPaths?> RequestFootprintPaths(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var paths = new List<vec2[]>();
        var all = new List<vec3>();
        foreach (var (key, p) in ModelInstances)
        {
            if (!Models.TryGetValue(key.ModelId, out var model) || model.Vertices.Count == 0) continue;
            var m = p.ToMatrix();
            var pts = model.Vertices.Select(v => new vec3(m * new vec4(v, 1))).ToList();
            all.AddRange(pts);
            float minX = pts.Min(v => v.x), minY = pts.Min(v => v.y), maxX = pts.Max(v => v.x), maxY = pts.Max(v => v.y);
            paths.Add([new vec2(minX, minY), new vec2(maxX, minY), new vec2(maxX, maxY), new vec2(minX, maxY)]);
        }
        if (all.Count == 0)
            return Task.FromResult<FootprintPaths?>(null);
        var bounds = new BoundingBox(new vec3(all.Min(v => v.x), all.Min(v => v.y), all.Min(v => v.z)),
            new vec3(all.Max(v => v.x), all.Max(v => v.y), all.Max(v => v.z)));
        return Task.FromResult<FootprintPaths?>(new FootprintPaths(paths, bounds));
    }

    public EltadorResult SetColorTable(vec4[] colors) { RoomColorTable = colors ?? []; return EltadorResult.OK; }

    public EltadorResult CreateOrModifyRoom(uint roomId, PlaceholderTransformation transformation, BuildingPerformanceGeometryParams geometry, uint colorIndex)
    {
        if (colorIndex >= RoomColorTable.Length) return EltadorResult.Error;
        Rooms[roomId] = (ToFloat(transformation.ToMatrix()), geometry, colorIndex);
        return EltadorResult.OK;
    }

    public EltadorResult DeleteRoom(uint roomId) => Rooms.TryRemove(roomId, out _) ? EltadorResult.OK : EltadorResult.NotFound;

    // ---------------------------------------------------------------- utilities
    /// <summary>Grey images are height (bump) maps; images whose pixels lean to blue (flat normal 128,128,255) are normal maps.</summary>
    public BumpMapKind DetectBumpMapType(string filePath)
    {
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) throw new FileNotFoundException("Bump map not found", filePath);
        return DetectBumpMapType(File.ReadAllBytes(filePath));
    }

    public BumpMapKind DetectBumpMapType(byte[] imageBytes, string? mimeType = null)
    {
        using var bitmap = SKBitmap.Decode(imageBytes) ?? throw new InvalidDataException("Unreadable image");
        long grey = 0, blue = 0, samples = 0;
        int step = Math.Max(1, Math.Max(bitmap.Width, bitmap.Height) / 64);
        for (int y = 0; y < bitmap.Height; y += step)
        for (int x = 0; x < bitmap.Width; x += step)
        {
            var c = bitmap.GetPixel(x, y);
            samples++;
            if (Math.Abs(c.Red - c.Green) <= 8 && Math.Abs(c.Green - c.Blue) <= 8) grey++;
            else if (c.Blue >= 200 && Math.Abs(c.Red - 128) < 80 && Math.Abs(c.Green - 128) < 80) blue++;
        }
        if (samples == 0) return BumpMapKind.Unknown;
        if (grey * 10 >= samples * 9) return BumpMapKind.Grayscale;
        if (blue * 10 >= samples * 7) return BumpMapKind.NormalMap;
        return BumpMapKind.Unknown;
    }

    public bool TryConvertToPng(byte[] imageData, out byte[] result)
    {
        result = null!;
        if (imageData == null || imageData.Length == 0) return false;
        using var bitmap = SKBitmap.Decode(imageData);
        if (bitmap == null) return false;
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        result = data.ToArray();
        return true;
    }

    /// <summary>A skybox is an existing, readable image with a 2:1 (equirectangular) aspect ratio.</summary>
    public bool ValidateSkyboxFile(string skyboxFile)
    {
        if (string.IsNullOrEmpty(skyboxFile) || !File.Exists(skyboxFile)) return false;
        using var codec = SKCodec.Create(skyboxFile);
        return codec != null && codec.Info.Width == 2 * codec.Info.Height;
    }

    private static readonly string[] VideoExtensions = [".mp4", ".avi", ".mov", ".wmv", ".mkv", ".webm"];

    public VideoCheckResult CheckVideoTextureSupport(string videoTexturePath)
    {
        if (string.IsNullOrEmpty(videoTexturePath) || !File.Exists(videoTexturePath)) return VideoCheckResult.FileNotFound;
        return VideoExtensions.Contains(Path.GetExtension(videoTexturePath).ToLowerInvariant())
            ? VideoCheckResult.Success
            : VideoCheckResult.UnsupportedFormat;
    }

    /// <summary>Writes a blank thumbnail PNG (no video decoder in the stand-in).</summary>
    public bool TryGenerateVideoThumbnail(string videoTexturePath, string thumbnailPath)
    {
        if (CheckVideoTextureSupport(videoTexturePath) != VideoCheckResult.Success) return false;
        using var bitmap = CreateBlankCapture(256, 144);
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(thumbnailPath, data.ToArray());
        return true;
    }
}

public readonly record struct IntersectionQueryResult(EltadorResult Result, IReadOnlyList<ModelEntityId> IntersectingModelInstanceIds,
    IReadOnlyList<ModelEntityId> IntersectingPlaceholderInstanceIds);

public sealed record FootprintPaths(IReadOnlyList<vec2[]> Paths, BoundingBox FootprintBounds);

public struct BuildingPerformanceGeometryParams
{
    public IntPtr VertexBuffer;
    public int VertexBufferSize;
    public IntPtr IndexBuffer;
    public int IndexBufferSize;
}

/// <summary>Copies placeholder geometry into native buffers for the renderer; the handle frees them.</summary>
public struct PlaceholderGeometryParams
{
    public IntPtr VertexBuffer;
    public int VertexBufferSize;
    public IntPtr IndexBuffer;
    public int IndexBufferSize;

    public static PlaceholderGeometryParams Allocate(PlaceholderData data, ref Action deallocateHandle)
    {
        float[] vertices = data.Vertices.SelectMany(v => new[] { v.x, v.y, v.z }).ToArray();
        int[] indices = data.IndexCollectors.SelectMany(c => c.Indices).ToArray();
        var vertexHandle = System.Runtime.InteropServices.GCHandle.Alloc(vertices, System.Runtime.InteropServices.GCHandleType.Pinned);
        var indexHandle = System.Runtime.InteropServices.GCHandle.Alloc(indices, System.Runtime.InteropServices.GCHandleType.Pinned);
        deallocateHandle = () =>
        {
            if (vertexHandle.IsAllocated) vertexHandle.Free();
            if (indexHandle.IsAllocated) indexHandle.Free();
        };
        return new PlaceholderGeometryParams
        {
            VertexBuffer = vertexHandle.AddrOfPinnedObject(),
            VertexBufferSize = vertices.Length * sizeof(float),
            IndexBuffer = indexHandle.AddrOfPinnedObject(),
            IndexBufferSize = indices.Length * sizeof(int),
        };
    }
}
