// Stand-in for the renderer's scene model (Eltador.SceneModel): the scene root. It is bound to a renderer instance, batches
// item changes, and on a renderer update asks every visible item for its model and every light item for its light, keeping
// the results (RenderedModels, RenderedLights) so what would be shown can be read back. The renderer's hovers and clicks on
// the entities of its items reach those items.
using System.Collections.Concurrent;
using System.Collections.Immutable;
using Eltador.RendererApi;
using GlmSharp;

namespace Eltador.SceneModel;

public class Scene : SceneItem, IAsyncDisposable
{
    public enum CameraFocusStyle { Front, Hemisphere, Top }

    /// <summary>A model could not be generated for an item.</summary>
    public class ModelGenerationException : SceneModelException
    {
        public ModelGenerationException(string message, object? subject = null, Exception? innerException = null)
            : base(message, subject, innerException) { }

        public ModelGenerationException(object modelKey, IReadOnlyList<VisualSceneItem> items, Exception innerException)
            : base($"Could not generate model {modelKey}", modelKey, innerException)
        {
            ModelKey = modelKey;
            Items = items;
        }

        public object? ModelKey { get; }
        public IReadOnlyList<VisualSceneItem> Items { get; } = [];
    }

    /// <summary>A named view of the scene (e.g. a favourite CAD view).</summary>
    public sealed record View(string Name, SceneParams Params);

    /// <summary>Camera and time of a view.</summary>
    public sealed record SceneParams
    {
        public EltadorAPI.CameraParams Camera { get; init; }
        public SceneTimeParams Time { get; init; } = new();
    }

    /// <summary>The sun of a view: a mode (invalid = keep the current sun) and the time data for it.</summary>
    public sealed record SceneTimeParams
    {
        public EltadorAPI.SunMode SunMode { get; init; } = EltadorAPI.SunMode.SUN_MODE_INVALID;
        public EltadorAPI.TimeData TimeData { get; init; }
    }

    private readonly object _gate = new();
    private readonly HashSet<SceneItem> _invalidated = [];
    private int _batchDepth;
    private bool _isInvalid = true;
    private ImmutableArray<vec4> _sectionPlanes = [];
    private ImmutableArray<View> _views = [];
    private ImmutableArray<View> _sentViews = [];
    private PlaceholderEditState? _placeholderEditState;
    private GroupTranslationState? _groupTranslationState;
    private bool _isInteractionEnabled = true;
    private bool _isDragSelectionEnabled = true;
    private bool _ignoreHitTestOcclusion;
    private bool _isBrushActive;
    private float _brushRadius = 5f;
    private float _distributionAreaRectangleWidth = 10f;
    private MultiAssetPlacementAreaSelectionMethod _distributionAreaType;
    private bool _isPlaceholderCreationInProgress;
    private readonly List<IDisposable> _entityInteractionSubscriptions = [];

    public Scene(IEltadorInstance eltador, Task eltadorLoadTask) : base(null)
    {
        Eltador = eltador;
        EltadorLoadTask = eltadorLoadTask;
        // The renderer reports the user's hovers and clicks on the items' entities to the scene (on each start).
        eltador.AddStartedWeakEventHandler((_, _) => SubscribeToEntityInteractions(), this);
        SubscribeToEntityInteractions();
    }

    private void SubscribeToEntityInteractions()
    {
        using IEltadorApiScope scope = Eltador.BeginApiScope();
        if (!scope.TryGetInteractionApi(out IEltadorInteractionApi interactionApi)) return;
        foreach (var type in new[] { SceneEntityType.Geometry, SceneEntityType.PlaceholderModel })
        {
            interactionApi.SetOnEntityInteractionCallback(type, 0, uint.MaxValue, OnEntityInteraction, out IDisposable subscription);
            lock (_gate) _entityInteractionSubscriptions.Add(subscription);
        }
    }

    /// <summary>An event on an entity goes to the item shown by it, as the user's mouse on that item.</summary>
    private void OnEntityInteraction(SceneEntityType type, uint modelId, uint instanceId, EntityInteractionEventKind kind,
        ref EltadorAPI.EntityMouseInteractionParams interactionParams)
    {
        var id = new Eltador.Renderer.RendererInstanceId(modelId, instanceId, type);
        if (GetDescendants(this).OfType<InteractiveSceneItem>().FirstOrDefault(i => i.RendererInstanceID == id) is { } item)
            SimulateMouseInteraction(item, kind, interactionParams);
    }

    public new string Name
    {
        get => base.Name;
        protected set => _name = value;
    }

    public IEltadorInstance Eltador { get; }
    public Task EltadorLoadTask { get; }
    public bool IsDisposed { get; private set; }
    public bool IsLoggingEnabled { get; protected set; }
    public Material DefaultMaterial { get; } = new() { Name = "Default" };

    public ConcurrentDictionary<VisualSceneItem, Model> RenderedModels { get; } = new();
    public ConcurrentDictionary<SingleLightItem, Light> RenderedLights { get; } = new();
    public ConcurrentDictionary<SingleLightItem, IconStatus?> LightIcons { get; } = new();
    public int RendererUpdateCount { get; private set; }

    public static event EventHandler<RendererUpdateEventArgs>? RendererUpdateStarting;
    public event EventHandler<EventArgs>? RendererStateInvalidated;
    public event EventHandler<DragSelectionEventArgs>? DragSelectionStarted;
    public event EventHandler<PlaceholderTransformationEventArgs>? PlaceholderTransformStarted;
    public event EventHandler<ModelKeysEventArgs>? ModelsForceRefreshed;
    public event EventHandler<GroupTranslationEventArgs>? GroupTranslationStarted;

    public ImmutableArray<vec4> SectionPlanes { get => _sectionPlanes; set => SetProperty(ref _sectionPlanes, value); }
    public ImmutableArray<View> Views { get => _views; set => SetProperty(ref _views, value); }

    protected override bool PropertyInvalidatesScene(string propertyName) =>
        base.PropertyInvalidatesScene(propertyName) || propertyName is nameof(Views);
    public PlaceholderEditState? PlaceholderEditState { get => _placeholderEditState; set => SetProperty(ref _placeholderEditState, value); }
    public GroupTranslationState? GroupTranslationState { get => _groupTranslationState; set => SetProperty(ref _groupTranslationState, value); }
    public bool IsInteractionEnabled { get => _isInteractionEnabled; set => SetProperty(ref _isInteractionEnabled, value); }
    public bool IsDragSelectionEnabled { get => _isDragSelectionEnabled; set => SetProperty(ref _isDragSelectionEnabled, value); }
    public bool IgnoreHitTestOcclusion { get => _ignoreHitTestOcclusion; set => SetProperty(ref _ignoreHitTestOcclusion, value); }
    public bool IsBrushActive { get => _isBrushActive; set => SetProperty(ref _isBrushActive, value); }
    public float BrushRadius { get => _brushRadius; set => SetProperty(ref _brushRadius, value); }
    public float DistributionAreaRectangleWidth { get => _distributionAreaRectangleWidth; set => SetProperty(ref _distributionAreaRectangleWidth, value); }
    public MultiAssetPlacementAreaSelectionMethod DistributionAreaType { get => _distributionAreaType; set => SetProperty(ref _distributionAreaType, value); }
    public bool IsPlaceholderCreationInProgress { get => _isPlaceholderCreationInProgress; private set => SetProperty(ref _isPlaceholderCreationInProgress, value); }

    /// <summary>The area chosen for multi-asset placement (set by the user, see SelectDistributionArea).</summary>
    public (vec2 Min, vec2 Max)? DistributionArea { get; private set; }

    public bool IsInvalid => _isInvalid;

    internal void Invalidate(SceneItem item)
    {
        bool raise;
        lock (_gate)
        {
            _invalidated.Add(item);
            raise = !_isInvalid && _batchDepth == 0;
            _isInvalid = true;
        }
        if (raise) RendererStateInvalidated?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Groups item changes: the scene reports itself invalid once, when the outermost batch ends.</summary>
    public IDisposable BeginBatchUpdate()
    {
        lock (_gate) _batchDepth++;
        return new BatchScope(this);
    }

    private sealed class BatchScope(Scene scene) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            bool raise;
            lock (scene._gate)
            {
                scene._batchDepth--;
                raise = scene._batchDepth == 0 && scene._invalidated.Count > 0;
            }
            if (raise) scene.RendererStateInvalidated?.Invoke(scene, EventArgs.Empty);
        }
    }

    public Task RendererFullUpdateAsync(IProgress<double>? progress = null, CancellationToken cancellationToken = default) =>
        UpdateAsync(true, progress, cancellationToken);

    public Task RendererDeltaUpdateAsync(IProgress<double>? progress = null, CancellationToken cancellationToken = default) =>
        UpdateAsync(false, progress, cancellationToken);

    public Task RendererDeltaUpdateAsync(CancellationToken cancellationToken) => UpdateAsync(false, null, cancellationToken);

    /// <summary>Throws a SceneModelException for a renderer result other than OK.</summary>
    protected static void Verify(EltadorResult result)
    {
        if (result != EltadorResult.OK)
            throw new SceneModelException($"Renderer call failed: {result}");
    }

    private async Task UpdateAsync(bool full, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
        var args = new RendererUpdateEventArgs(this, full);
        RendererUpdateStarting?.Invoke(this, args);

        List<SceneItem> items = GetDescendants(this).ToList();
        lock (_gate)
        {
            if (!full)
            {
                var changed = _invalidated.SelectMany(i => new[] { i }.Concat(GetDescendants(i))).ToHashSet();
                if (!_invalidated.Contains(this)) items = items.Where(changed.Contains).ToList();
            }
            _invalidated.Clear();
            _isInvalid = false;
        }

        if (full)
        {
            RenderedModels.Clear();
            RenderedLights.Clear();
        }

        var errors = new List<Exception>();
        var changedObjects = new List<object>();
        var changes = RendererUpdateCategories.None;
        int done = 0;
        foreach (var item in items)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                switch (item)
                {
                    case VisualSceneItem visual when visual.IsVisible && visual.Parent != null:
                        var model = await visual.GenerateModelInternalAsync(visual.GetModelKey(), cancellationToken).ConfigureAwait(false);
                        if (model != null)
                        {
                            RenderedModels[visual] = model;
                            visual.RendererInstanceID ??= NextInstanceId(model is PlaceholderModel ? SceneEntityType.PlaceholderModel : SceneEntityType.Geometry);
                        }
                        else
                        {
                            RenderedModels.TryRemove(visual, out _);
                            visual.RendererInstanceID = null;
                        }
                        changedObjects.Add(visual);
                        changes |= RendererUpdateCategories.Geometries | RendererUpdateCategories.BimData;
                        if (model is RenderModel rendered)
                        {
                            foreach (var material in rendered.Meshes.SelectMany(m => m.Submeshes).SelectMany(m => new[] { m.Material, m.BackMaterial }).OfType<Material>().Distinct())
                            {
                                changedObjects.Add(material);
                                changes |= RendererUpdateCategories.Materials;
                            }
                        }
                        break;
                    case VisualSceneItem hidden:
                        RenderedModels.TryRemove(hidden, out _);
                        break;
                    case SingleLightItem lightItem when lightItem.Parent != null:
                        var light = await lightItem.GenerateLightInternalAsync(cancellationToken).ConfigureAwait(false);
                        if (light != null)
                        {
                            RenderedLights[lightItem] = light;
                            lightItem.RendererInstanceID ??= NextInstanceId(SceneEntityType.None);
                        }
                        else
                        {
                            RenderedLights.TryRemove(lightItem, out _);
                            lightItem.RendererInstanceID = null;
                        }
                        changedObjects.Add(lightItem);
                        changes |= RendererUpdateCategories.AllLights;
                        break;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                errors.Add(new ModelGenerationException($"Could not generate the model of {item.LogDescription}", item, ex));
            }
            progress?.Report(items.Count == 0 ? 1 : (double)++done / items.Count);
        }

        // Items no longer in the tree are gone from the renderer.
        foreach (var stale in RenderedModels.Keys.Where(k => k.Parent == null || !ReferenceEquals(Root(k), this)).ToList())
            RenderedModels.TryRemove(stale, out _);
        foreach (var stale in RenderedLights.Keys.Where(k => k.Parent == null || !ReferenceEquals(Root(k), this)).ToList())
            RenderedLights.TryRemove(stale, out _);

        // The scene's views (the document's favourite views) become the renderer's view list.
        if (!_sentViews.SequenceEqual(Views))
        {
            using IEltadorApiScope scope = Eltador.BeginApiScope();
            if (scope.TryGetViewsApi(out IEltadorViewsApi viewsApi) && viewsApi.SetViews(Views) == EltadorResult.OK)
            {
                _sentViews = Views;
            }
        }

        RendererUpdateCount++;
        progress?.Report(1);
        if (IsLoggingEnabled)
            OnLogEvent(LogArea.Updates, $"{(full ? "Full" : "Delta")} renderer update: {items.Count} items", items);
        if (errors.Count > 0)
            throw new AggregateException(errors);
        args.NotifySucceeded(new RendererUpdateResult(changes, changedObjects));
    }

    private uint _nextModelId;

    private Eltador.Renderer.RendererInstanceId NextInstanceId(SceneEntityType type) =>
        new(Interlocked.Increment(ref _nextModelId), 1, type);

    private static SceneItem Root(SceneItem item)
    {
        while (item.Parent != null) item = item.Parent;
        return item;
    }

    /// <summary>Drops the cached models for the keys, so the next update generates them again.</summary>
    public void ForceModelRefresh(IEnumerable<object> modelKeys)
    {
        var keys = modelKeys.ToList();
        foreach (var item in RenderedModels.Keys.Where(i => keys.Contains(i.GetModelKey()) || i.GetAdditionalModelKeys().Any(keys.Contains)).ToList())
        {
            RenderedModels.TryRemove(item, out _);
            Invalidate(item);
        }
        ModelsForceRefreshed?.Invoke(this, new ModelKeysEventArgs(keys));
    }

    public void UpdateLightScreenspaceIcons(IEnumerable<SingleLightItem> items)
    {
        foreach (var item in items) LightIcons[item] = item.ScreenspaceIconStatus;
    }

    public void InvalidateLightIcons(IEnumerable<SingleLightItem> items)
    {
        foreach (var item in items) LightIcons.TryRemove(item, out _);
        UpdateLightScreenspaceIcons(items);
    }

    public void ClearLightIconCache() => LightIcons.Clear();

    public bool ArePlaceholdersPresent() =>
        GetDescendants(this).OfType<VisualSceneItem>().Any(i => i.IsVisible && RenderedModels.TryGetValue(i, out var m) && m is PlaceholderModel);

    /// <summary>The box around the models of the items (their meshes moved by the item transforms).</summary>
    public Task<BoundingBox> GetBoundingBoxAsync(IEnumerable<SceneItem> items)
    {
        var points = new List<vec3>();
        foreach (var item in items.OfType<VisualSceneItem>())
        {
            if (!RenderedModels.TryGetValue(item, out var model)) continue;
            var m = item.WorldTransform * model.Transform;
            IEnumerable<vec3> vertices = model switch
            {
                RenderModel rm => rm.Meshes.SelectMany(mesh => mesh.Submeshes.SelectMany(s => s.Vertices.Select(v => new vec3(mesh.Transform * new vec4(v, 1))))),
                PlaceholderModel pm => pm.Meshes.SelectMany(s => s.Vertices.Select(v => new vec3(s.Transform * new vec4(v, 1)))),
                _ => [],
            };
            points.AddRange(vertices.Select(v => new vec3(m * new vec4(v, 1))));
        }
        if (points.Count == 0) return Task.FromResult(default(BoundingBox));
        return Task.FromResult(new BoundingBox(
            new vec3(points.Min(p => p.x), points.Min(p => p.y), points.Min(p => p.z)),
            new vec3(points.Max(p => p.x), points.Max(p => p.y), points.Max(p => p.z))));
    }

    /// <summary>The items of the given set whose boxes overlap the box of another rendered item.</summary>
    public async Task<IReadOnlyList<VisualSceneItem>> QueryIntersectionsAsync(IEnumerable<VisualSceneItem> items, CancellationToken cancellationToken = default)
    {
        var candidates = items.ToList();
        var others = RenderedModels.Keys.Except(candidates).ToList();
        var result = new List<VisualSceneItem>();
        foreach (var item in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!RenderedModels.ContainsKey(item)) continue;
            var box = await GetBoundingBoxAsync([item]).ConfigureAwait(false);
            foreach (var other in others)
            {
                var otherBox = await GetBoundingBoxAsync([other]).ConfigureAwait(false);
                if (Overlaps(box, otherBox)) { result.Add(item); break; }
            }
        }
        return result;
    }

    private static bool Overlaps(BoundingBox a, BoundingBox b) =>
        a.Min.x <= b.Max.x && a.Max.x >= b.Min.x && a.Min.y <= b.Max.y && a.Max.y >= b.Min.y && a.Min.z <= b.Max.z && a.Max.z >= b.Min.z;

    /// <summary>A camera that looks at the box of the items: from above the centre (Top), from the front, or from a raised diagonal (Hemisphere).</summary>
    public async Task<EltadorAPI.CameraParams?> GetCameraFocusedOnItemsAsync(IEnumerable<VisualSceneItem?> items, CameraFocusStyle style,
        CancellationToken cancellationToken = default)
    {
        var focused = items.OfType<VisualSceneItem>().Where(RenderedModels.ContainsKey).ToList();
        cancellationToken.ThrowIfCancellationRequested();
        if (focused.Count == 0) return null;
        var b = await GetBoundingBoxAsync(focused).ConfigureAwait(false);
        vec3 center = (b.Min + b.Max) * 0.5f;
        float radius = Math.Max(0.5f, (b.Max - b.Min).Length * 0.5f);
        vec3 direction = style switch
        {
            CameraFocusStyle.Top => new vec3(0, 0, 1),
            CameraFocusStyle.Front => new vec3(0, -1, 0),
            _ => new vec3(-1, -1, 1).Normalized,
        };
        vec3 position = center + direction * radius * 2.5f;
        var camera = new EltadorAPI.CameraParams
        {
            Position = position,
            Orientation = LookRotation(center - position, style == CameraFocusStyle.Top ? new vec3(0, 1, 0) : new vec3(0, 0, 1)),
        };
        return camera;
    }

    /// <summary>The camera rotation whose -Z axis looks along the direction (camera convention), with the given up.</summary>
    private static quat LookRotation(vec3 direction, vec3 up)
    {
        vec3 back = -direction.Normalized;
        vec3 right = vec3.Cross(up, back).Normalized;
        vec3 trueUp = vec3.Cross(back, right);
        var m = new mat3(right, trueUp, back);
        return new quat(m);
    }

    // ---- user actions in the viewport ----

    /// <summary>The user hovers/clicks an item in the viewport.</summary>
    public void SimulateMouseInteraction(InteractiveSceneItem item, EntityInteractionEventKind change,
        EltadorAPI.EntityMouseInteractionParams interactionParams = default)
    {
        if (!IsInteractionEnabled || !item.IsInteractive) return;
        item.RaiseRendererMouseInteraction(change, interactionParams);
        OnRendererMouseInteraction(item, change, interactionParams);
    }

    /// <summary>The user drag-selects: the items inside the drag bounds are reported to the observers of the selection.</summary>
    public void SimulateDragSelection(IReadOnlyCollection<InteractiveSceneItem> itemsInBounds)
    {
        if (!IsDragSelectionEnabled) return;
        var args = new DragSelectionEventArgs();
        DragSelectionStarted?.Invoke(this, args);
        using (OnDragSelectionUpdateReceived(args))
        {
            foreach (var item in GetDescendants(this).OfType<InteractiveSceneItem>().Where(i => i.IsInteractive))
                item.RaiseRendererDragBoundsUpdate(itemsInBounds.Contains(item));
            args.Publish(itemsInBounds);
        }
        args.Complete();
        // The drag ends: the renderer clears its drag area, so no item is inside it any longer.
        foreach (var item in itemsInBounds)
            item.RaiseRendererDragBoundsUpdate(false);
    }

    /// <summary>The user starts moving an item's placeholder with the gizmo; the returned args end or cancel it.</summary>
    public PlaceholderTransformationEventArgs SimulatePlaceholderTransformStart(VisualSceneItem item)
    {
        var args = new PlaceholderTransformationEventArgs(item, item.WorldTransform);
        PlaceholderTransformStarted?.Invoke(this, args);
        return args;
    }

    public void SimulatePlaceholderTransformEnd(PlaceholderTransformationEventArgs args, mat4 finalTransform) => args.Complete(finalTransform);

    /// <summary>The user moves the items of the group translation state.</summary>
    public void SimulateGroupTranslation(vec3 translation)
    {
        if (GroupTranslationState is not { } state) return;
        var args = new GroupTranslationEventArgs();
        GroupTranslationStarted?.Invoke(this, args);
        using (BeginBatchUpdate())
            foreach (var item in state.Items)
                item.WorldTransform = mat4.Translate(translation) * item.WorldTransform;
        args.Publish(translation);
        args.Complete();
    }

    /// <summary>The user chooses the area for multi-asset placement.</summary>
    public void SelectDistributionArea(vec2 min, vec2 max)
    {
        DistributionArea = (min, max);
        DistributionAreaChanged?.Invoke(this, EventArgs.Empty);
    }

    internal void ClearDistributionArea()
    {
        if (DistributionArea is null) return;
        DistributionArea = null;
        DistributionAreaChanged?.Invoke(this, EventArgs.Empty);
    }

    internal event EventHandler? DistributionAreaChanged;

    /// <summary>
    /// Starts single-asset placement of the content: the placeholder model comes from the item that has the content as
    /// its model key (or one of its additional keys).
    /// </summary>
    public async Task<PlaceholderCreationEventArgs> BeginPlaceholderCreationAsync(object content, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var owner = GetDescendants(this).OfType<VisualSceneItem>()
            .FirstOrDefault(i => Equals(i.GetModelKey(), content) || i.GetAdditionalModelKeys().Contains(content));
        PlaceholderModel? placeholder = null;
        if (owner != null)
            placeholder = await owner.GenerateModelInternalAsync(content, cancellationToken).ConfigureAwait(false) as PlaceholderModel;
        PlaceholderCreationEventArgs? args = null;
        args = new PlaceholderCreationEventArgs(placeholder, () =>
        {
            IsPlaceholderCreationInProgress = false;
            Interlocked.CompareExchange(ref _activePlaceholderCreation, null, args);
        });
        Interlocked.Exchange(ref _activePlaceholderCreation, args)?.Complete();
        IsPlaceholderCreationInProgress = true;
        cancellationToken.Register(args.Complete);
        return args;
    }

    private PlaceholderCreationEventArgs? _activePlaceholderCreation;

    /// <summary>The placement the renderer's user is doing now (clicks go to its Place, the end to Complete); null when none runs.</summary>
    public PlaceholderCreationEventArgs? ActivePlaceholderCreation => Volatile.Read(ref _activePlaceholderCreation);

    public void EndPlaceholderCreation()
    {
        IsPlaceholderCreationInProgress = false;
        Interlocked.Exchange(ref _activePlaceholderCreation, null)?.Complete();
    }

    public PlaceholderDistributionEventArgs BeginPlaceholderDistribution() => new(this);

    protected virtual void OnLogEvent(LogArea area, string message, IEnumerable<SceneItem>? items = null) { }

    protected virtual void OnRendererMouseInteraction(InteractiveSceneItem item, EntityInteractionEventKind change,
        EltadorAPI.EntityMouseInteractionParams interactionParams) { }

    protected virtual IDisposable OnDragSelectionUpdateReceived(DragSelectionEventArgs e) => BeginBatchUpdate();

    protected virtual Task DisposeInternalAsync()
    {
        RenderedModels.Clear();
        RenderedLights.Clear();
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        if (IsDisposed) return;
        IsDisposed = true;
        lock (_gate) _entityInteractionSubscriptions.ForEach(s => s.Dispose());
        await DisposeInternalAsync().ConfigureAwait(false);
        GC.SuppressFinalize(this);
    }
}
