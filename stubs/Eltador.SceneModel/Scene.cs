// Stand-in for the renderer's scene model (Eltador.SceneModel): the scene graph that mirrors what the renderer holds.
// Items form a tree under a Scene; a renderer update walks the visible items, asks each for its model (and lights for
// light items) and keeps the result per item, so what the scene would send can be read back (Scene.RenderedModels...).
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Eltador.RendererApi;
using GlmSharp;

namespace Eltador.SceneModel;

public class SceneItem : INotifyPropertyChanged
{
    private SceneItemCollection? _children;
    private mat4 _localTransform = mat4.Identity;
    private protected string? _name;

    public SceneItem(Scene? scene)
    {
        // The root (built with base(null)) is its own scene, so its changes invalidate it too.
        Scene = scene ?? (this as Scene)!;
    }

    public Scene Scene { get; }
    public SceneItem? Parent { get; internal set; }

    public virtual string Name => _name ?? GetType().Name;

    public SceneItemCollection Children => GetOrCreateChildCollection();

    public mat4 LocalTransform
    {
        get => _localTransform;
        set
        {
            if (SetProperty(ref _localTransform, value))
                OnPropertyChanged(nameof(WorldTransform));
        }
    }

    public virtual mat4 WorldTransform
    {
        get => (Parent?.WorldTransform ?? mat4.Identity) * LocalTransform;
        set => LocalTransform = Parent is null ? value : Parent.WorldTransform.Inverse * value;
    }

    public virtual string LogDescription => $"{GetType().Name} '{Name}'";

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual SceneItemCollection GenerateChildCollection() => new(this);

    protected SceneItemCollection GetOrCreateChildCollection()
    {
        if (_children is null)
            Interlocked.CompareExchange(ref _children, GenerateChildCollection(), null);
        return _children!;
    }

    internal IEnumerable<SceneItem> ChildItems => _children ?? Enumerable.Empty<SceneItem>();

    public static IEnumerable<SceneItem> GetDescendants(SceneItem item)
    {
        foreach (var child in item.ChildItems.ToList())
        {
            yield return child;
            foreach (var descendant in GetDescendants(child))
                yield return descendant;
        }
    }

    public static bool TransformsNearlyEqual(mat4 a, mat4 b, float epsilon = 1e-5f)
    {
        var x = a.Values1D;
        var y = b.Values1D;
        for (int i = 0; i < x.Length; i++)
            if (MathF.Abs(x[i] - y[i]) > epsilon) return false;
        return true;
    }

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        if (PropertyInvalidatesScene(propertyName))
            InvalidateScene();
    }

    /// <summary>Whether a change of the property needs a renderer update.</summary>
    protected virtual bool PropertyInvalidatesScene(string propertyName) =>
        propertyName is nameof(LocalTransform) or nameof(WorldTransform);

    protected void InvalidateScene() => Scene?.Invalidate(this);
}

public interface IReadOnlySceneItemCollection : IReadOnlyList<SceneItem>, INotifyCollectionChanged
{
}

/// <summary>The children of one item; adding sets the parent, changes invalidate the scene.</summary>
public class SceneItemCollection : ObservableCollection<SceneItem>, IReadOnlySceneItemCollection
{
    private readonly SceneItem _owner;

    public SceneItemCollection(SceneItem owner) => _owner = owner;

    protected override void InsertItem(int index, SceneItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        item.Parent = _owner;
        base.InsertItem(index, item);
        _owner.Scene?.Invalidate(item);
    }

    protected override void RemoveItem(int index)
    {
        var item = this[index];
        base.RemoveItem(index);
        item.Parent = null;
        _owner.Scene?.Invalidate(_owner);
    }

    protected override void SetItem(int index, SceneItem item)
    {
        this[index].Parent = null;
        item.Parent = _owner;
        base.SetItem(index, item);
        _owner.Scene?.Invalidate(item);
    }

    protected override void ClearItems()
    {
        foreach (var item in this) item.Parent = null;
        base.ClearItems();
        _owner.Scene?.Invalidate(_owner);
    }

    /// <summary>Adds the items not in the collection yet (items already present stay where they are).</summary>
    public void AddRange(IEnumerable<SceneItem> items)
    {
        foreach (var item in items.ToList())
        {
            if (!Contains(item))
                Add(item);
        }
    }

    public void RemoveRange(IEnumerable<SceneItem> items)
    {
        foreach (var item in items.ToList()) Remove(item);
    }
}

public class InteractiveSceneItem : SceneItem
{
    private bool _isSelected;
    private bool _isHovered;

    public InteractiveSceneItem(Scene? scene) : base(scene) { }

    public virtual bool IsInteractive => false;
    public virtual IVisualEffect? Effect { get; set; }

    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }

    /// <summary>The renderer id of the item while it is rendered; null otherwise.</summary>
    public Eltador.Renderer.RendererInstanceId? RendererInstanceID { get; internal set; }
    public bool IsHovered { get => _isHovered; protected set => SetProperty(ref _isHovered, value); }

    /// <summary>Called by the scene when the user acts on this item in the viewport.</summary>
    internal void RaiseRendererMouseInteraction(EntityInteractionEventKind change, EltadorAPI.EntityMouseInteractionParams interactionParams)
    {
        if (change == EntityInteractionEventKind.MouseEntered) IsHovered = true;
        else if (change == EntityInteractionEventKind.MouseExited) IsHovered = false;
        OnRendererMouseInteraction(change, interactionParams);
    }

    internal void RaiseRendererDragBoundsUpdate(bool withinDragBounds) => OnRendererDragBoundsUpdate(withinDragBounds);

    protected virtual void OnRendererMouseInteraction(EntityInteractionEventKind change, EltadorAPI.EntityMouseInteractionParams interactionParams) { }
    protected virtual void OnRendererDragBoundsUpdate(bool withinDragBounds) { }

    protected override bool PropertyInvalidatesScene(string propertyName) =>
        base.PropertyInvalidatesScene(propertyName) || propertyName is nameof(Effect) or nameof(IsSelected);
}

public class VisualSceneItem : InteractiveSceneItem
{
    public VisualSceneItem(Scene? scene) : base(scene) { }

    public virtual bool IsVisible => true;
    public virtual object Subject => this;
    public virtual PlaceholderInstanceMaterial PlaceholderInstanceMaterial => default;
    protected virtual object ModelKey => this;
    protected virtual IEnumerable<object>? AdditionalModelKeys => null;

    internal object GetModelKey() => ModelKey;
    internal IEnumerable<object> GetAdditionalModelKeys() => AdditionalModelKeys ?? [];
    internal Task<Model?> GenerateModelInternalAsync(object modelKey, CancellationToken cancellationToken) => GenerateModelAsync(modelKey, cancellationToken)!;

    protected virtual Task<Model?> GenerateModelAsync(object modelKey, CancellationToken cancellationToken = default) =>
        Task.FromResult<Model?>(null);

    internal void CompletePlaceholderTransformation(mat4 initialTransform, mat4 finalTransform) =>
        OnPlaceholderTransformationCompleted(initialTransform, finalTransform);

    /// <summary>The user finished moving this item's placeholder: the item takes the final transform.</summary>
    protected virtual void OnPlaceholderTransformationCompleted(mat4 initialTransform, mat4 finalTransform) => WorldTransform = finalTransform;

    protected override bool PropertyInvalidatesScene(string propertyName) =>
        base.PropertyInvalidatesScene(propertyName) || propertyName is nameof(IsVisible) or nameof(ModelKey);
}

public class SingleLightItem : InteractiveSceneItem
{
    public SingleLightItem(Scene? scene) : base(scene) { }

    public virtual object LightsKey => this;
    public virtual IconTheme ScreenspaceIconTheme => IconTheme.Default;
    public virtual IconStatus? ScreenspaceIconStatus => IconStatus.Default;

    internal Task<Light?> GenerateLightInternalAsync(CancellationToken cancellationToken) => GenerateLightAsync(LightsKey, cancellationToken);

    protected virtual Task<Light?> GenerateLightAsync(object lightsKey, CancellationToken cancellationToken) => Task.FromResult<Light?>(null);

    protected override bool PropertyInvalidatesScene(string propertyName) =>
        base.PropertyInvalidatesScene(propertyName) || propertyName is nameof(LightsKey);
}

public class SoundSceneItem : SceneItem
{
    private string _soundFile = string.Empty;
    private float _volume = 100f;
    private float _distanceAtFullVolume = 1f;
    private float _distanceAtZeroVolume = 20f;

    public SoundSceneItem(Scene? scene) : base(scene) { }

    public string SoundFile { get => _soundFile; set => SetProperty(ref _soundFile, value); }
    public float Volume { get => _volume; set => SetProperty(ref _volume, value); }
    public float DistanceAtFullVolume { get => _distanceAtFullVolume; set => SetProperty(ref _distanceAtFullVolume, value); }
    public float DistanceAtZeroVolume { get => _distanceAtZeroVolume; set => SetProperty(ref _distanceAtZeroVolume, value); }

    protected override bool PropertyInvalidatesScene(string propertyName) =>
        base.PropertyInvalidatesScene(propertyName) || propertyName is nameof(SoundFile) or nameof(Volume)
            or nameof(DistanceAtFullVolume) or nameof(DistanceAtZeroVolume);
}

public record Model
{
    public FamilyClass FamilyClass { get; init; }
    public mat4 Transform { get; init; } = mat4.Identity;
}

public record RenderSubmesh
{
    public sealed record Decal
    {
        public Material? Material { get; set; }
        public int IndexStart { get; set; }
        public int NumIndices { get; set; }
        /// <summary>Top left, top right, bottom left, bottom right.</summary>
        public (vec2, vec2, vec2, vec2) UVs { get; set; }
    }

    public ImmutableArray<vec3> Vertices { get; set; } = [];
    public ImmutableArray<int> Indices { get; set; } = [];
    public ImmutableArray<vec3> Normals { get; set; } = [];
    public ImmutableArray<vec2> UVs { get; set; }
    public ImmutableArray<vec2> BacksideUVs { get; set; }
    public ImmutableArray<vec4> VertexColors { get; set; }
    public ImmutableArray<Decal> Decals { get; set; } = [];
    public Material? Material { get; set; }
    public Material? BackMaterial { get; set; }
}

public record RenderMesh
{
    /// <summary>The LOD levels (first, last) the mesh is shown at; null for all.</summary>
    public (uint, uint)? LodRange { get; init; }
    public mat4 Transform { get; init; } = mat4.Identity;
    public ImmutableArray<RenderSubmesh> Submeshes { get; init; } = [];
}

public record PhysicsMesh
{
    public ImmutableArray<vec3> Vertices { get; init; } = [];
    public ImmutableArray<int> Indices { get; init; } = [];
}

public record RenderModel : Model
{
    public ImmutableArray<RenderMesh> Meshes { get; init; } = [];
    public PhysicsMesh? PhysicsMesh { get; init; }
    public PhysModelType PhysModelType { get; init; } = PhysModelType.BoundingBox;
    public BillboardType BillboardType { get; init; }
}

/// <summary>A model the renderer shows as an RPC (Revit content) object, replaced by its asset.</summary>
public record RPCModel : Model
{
    public Eltador.RendererApi.DataModel.RpcData Data { get; init; }
}

/// <summary>The geometry given for a model is not valid.</summary>
public class InvalidModelException : SceneModelException
{
    public InvalidModelException(string message, object? subject) : base(message, subject) { }
}

public record PlaceholderMesh
{
    public ImmutableArray<vec3> Vertices { get; init; } = [];
    public ImmutableArray<int> Indices { get; init; } = [];
    public ImmutableArray<vec3> Normals { get; init; } = [];
    public mat4 Transform { get; init; } = mat4.Identity;
}

public record PlaceholderModel : Model
{
    public ImmutableArray<PlaceholderMesh> Meshes { get; init; } = [];
}

public struct PlaceholderInstanceMaterial
{
    public vec4 Diffuse;
    public vec4 Ambient;

    public static PlaceholderInstanceMaterial Default => new() { Diffuse = vec4.Ones, Ambient = vec4.Ones };
}

/// <summary>A translation of the group translation state started by the user; observers get the translation as it changes.</summary>
public class GroupTranslationEventArgs : EventArgs, IObservable<vec3>
{
    private readonly List<IObserver<vec3>> _observers = [];

    public IDisposable Subscribe(IObserver<vec3> observer)
    {
        _observers.Add(observer);
        return new Unsubscriber(() => _observers.Remove(observer));
    }

    internal void Publish(vec3 translation)
    {
        foreach (var observer in _observers.ToList()) observer.OnNext(translation);
    }

    internal void Complete()
    {
        foreach (var observer in _observers.ToList()) observer.OnCompleted();
    }

    private sealed class Unsubscriber(Action action) : IDisposable
    {
        public void Dispose() => action();
    }
}

public record Material
{
    public string Name { get; init; } = "";
    public MaterialParameter MaterialData { get; set; } = MaterialParameter.Default;
    public TextureParams TextureData { get; set; } = TextureParams.Default;
}

/// <summary>A light of the scene; the nested records are the kinds of light.</summary>
public abstract record Light
{
    public enum LightType { Point, Spot, IES, Linear, Rectangular, Disc, Complex }

    public interface IBeamLight
    {
        float BeamAngle { get; }
    }

    public interface IProfileLight
    {
        string? ProfileFilePath { get; }
    }

    public abstract LightType Type { get; }

    public vec4 Color { get; init; } = vec4.Ones;
    public float Intensity { get; init; }
    public bool IsVisibleInReflections { get; init; } = true;
    public bool IsApproximationOfCadLight { get; init; }
    public mat4 Transform { get; init; } = mat4.Identity;
    public virtual EltadorAPI.LightShape Shape => EltadorAPI.LightShape.PointSource;
    public virtual EltadorAPI.LightDistribution Distribution => EltadorAPI.LightDistribution.Sphere;

    public sealed record Point : Light
    {
        public override LightType Type => LightType.Point;
        public float Radius { get; init; }
    }

    public sealed record Spot : Light, IBeamLight
    {
        public override LightType Type => LightType.Spot;
        public float Radius { get; init; }
        public float BeamAngle { get; init; }
        public override EltadorAPI.LightDistribution Distribution => EltadorAPI.LightDistribution.Cone;
    }

    public sealed record IES : Light, IProfileLight
    {
        public override LightType Type => LightType.IES;
        public string? ProfileFilePath { get; init; }
        public override EltadorAPI.LightDistribution Distribution => EltadorAPI.LightDistribution.PhotometricWeb;
    }

    public sealed record Linear : Light
    {
        public override LightType Type => LightType.Linear;
        public float Length { get; init; }
        public override EltadorAPI.LightShape Shape => EltadorAPI.LightShape.LinearSource;
    }

    public sealed record Rectangular : Light
    {
        public override LightType Type => LightType.Rectangular;
        /// <summary>Length (x) and width (y).</summary>
        public vec2 Size { get; init; }
        public override EltadorAPI.LightShape Shape => EltadorAPI.LightShape.RectangularSource;
        public override EltadorAPI.LightDistribution Distribution => EltadorAPI.LightDistribution.Matte;
    }

    public sealed record Disc : Light
    {
        public override LightType Type => LightType.Disc;
        public float Radius { get; init; }
        public override EltadorAPI.LightShape Shape => EltadorAPI.LightShape.DiscSource;
        public override EltadorAPI.LightDistribution Distribution => EltadorAPI.LightDistribution.Matte;
    }

    public sealed record Complex : Light, IBeamLight, IProfileLight
    {
        public override LightType Type => LightType.Complex;
        private readonly EltadorAPI.LightShape _shape;
        private readonly EltadorAPI.LightDistribution _distribution;

        public Complex(EltadorAPI.LightShape shape, EltadorAPI.LightDistribution distribution)
        {
            _shape = shape;
            _distribution = distribution;
        }

        public string? ProfileFilePath { get; init; }
        public float BeamAngle { get; init; }
        public vec2 Size { get; init; }
        public override EltadorAPI.LightShape Shape => _shape;
        public override EltadorAPI.LightDistribution Distribution => _distribution;
    }
}

public enum IconStatus { Default, Hidden, Hovered, Selected, SelectedHovered }

public record IconColors
{
    public vec3? Outline { get; init; }
    public vec3? Fill { get; init; }
    public vec3? Icon { get; init; }
}

public record IconTheme
{
    public static IconTheme Default { get; } = new();
    public IconColors Selected { get; init; } = new();
    public IconColors Hovered { get; init; } = new();
    public IconColors HoverSelected { get; init; } = new();
    public IconColors Disabled { get; init; } = new();
}

public enum LogArea { General, Items, Models, Materials, Lights, Updates, Interaction }

public class SceneModelException : Exception
{
    public SceneModelException(string message, object? subject = null, Exception? innerException = null) : base(message, innerException)
    {
        Subject = subject;
    }

    public virtual object? Subject { get; }
}

/// <summary>An RPC (Revit content) object could not be turned into a model.</summary>
public class RpcException : Exception
{
    public RpcException(string rpcId, string message, Exception? innerException = null) : base(message, innerException) => RpcID = rpcId;
    public string RpcID { get; }
}

/// <summary>A setting applied to the renderer for a render (e.g. of a material preview).</summary>
public interface IRendererSetting
{
    /// <summary>A copy that later changes of this setting do not affect.</summary>
    IRendererSetting ToImmutableSetting();
}

/// <summary>A setting applied as a renderer console command "variable value".</summary>
public interface IRendererConsoleSetting : IRendererSetting
{
    string RendererVariable { get; }
    string RendererValue { get; }
}

/// <summary>A setting applied to the camera.</summary>
public interface ICameraSetting : IRendererSetting
{
    EltadorAPI.CameraParams UpdateParams(EltadorAPI.CameraParams cameraParams);
}

[Flags] public enum RendererUpdateCategories { None = 0, Geometries = 1, Materials = 2, AllLights = 4, BimData = 8, All = Geometries | Materials | AllLights | BimData }

/// <summary>What a finished renderer update changed.</summary>
public sealed record RendererUpdateResult(RendererUpdateCategories RendererChanges, IReadOnlyCollection<object> ChangedObjects);

/// <summary>A renderer update that is about to run; listeners can ask to be told what it changed when it succeeded.</summary>
public class RendererUpdateEventArgs : EventArgs
{
    private readonly List<Action<RendererUpdateResult>> _onSucceeded = [];

    public RendererUpdateEventArgs(Scene scene, bool isFullUpdate)
    {
        Scene = scene;
        IsFullUpdate = isFullUpdate;
    }

    public Scene Scene { get; }
    public bool IsFullUpdate { get; }

    public void OnUpdateSucceeded(Action<RendererUpdateResult> action) => _onSucceeded.Add(action);

    internal void NotifySucceeded(RendererUpdateResult result)
    {
        foreach (var action in _onSucceeded) action(result);
    }
}

/// <summary>A drag selection the user started; observers get the items inside the drag area as it changes.</summary>
public class DragSelectionEventArgs : EventArgs, IObservable<IReadOnlyCollection<InteractiveSceneItem>>
{
    private readonly List<IObserver<IReadOnlyCollection<InteractiveSceneItem>>> _observers = [];

    public IDisposable Subscribe(IObserver<IReadOnlyCollection<InteractiveSceneItem>> observer)
    {
        _observers.Add(observer);
        return new Unsubscriber(() => _observers.Remove(observer));
    }

    internal void Publish(IReadOnlyCollection<InteractiveSceneItem> items)
    {
        foreach (var observer in _observers.ToList()) observer.OnNext(items);
    }

    internal void Complete()
    {
        foreach (var observer in _observers.ToList()) observer.OnCompleted();
    }

    private sealed class Unsubscriber(Action action) : IDisposable
    {
        public void Dispose() => action();
    }
}

public class PlaceholderEditState
{
    public PlaceholderEditState(PlaceholderEditKind editKind, VisualSceneItem item)
    {
        Item = item;
        EditKind = editKind;
    }

    public VisualSceneItem Item { get; }
    public PlaceholderEditKind EditKind { get; }
}

public class GroupTranslationState
{
    public GroupTranslationState(ImmutableArray<VisualSceneItem> items) => Items = items;
    public ImmutableArray<VisualSceneItem> Items { get; }
}

public class PlaceholderTransformationEventArgs : EventArgs
{
    public PlaceholderTransformationEventArgs(VisualSceneItem item, mat4 initialTransform)
    {
        Item = item;
        InitialTransform = initialTransform;
        IsActive = true;
    }

    public VisualSceneItem Item { get; }
    public mat4 InitialTransform { get; }
    public bool IsActive { get; private set; }
    public bool IsCancelled { get; private set; }

    public void Cancel()
    {
        if (!IsActive) return;
        IsActive = false;
        IsCancelled = true;
        Item.WorldTransform = InitialTransform;
    }

    internal void Complete(mat4 finalTransform)
    {
        if (!IsActive) return;
        IsActive = false;
        Item.CompletePlaceholderTransformation(InitialTransform, finalTransform);
    }
}

public class ModelKeysEventArgs : EventArgs
{
    public ModelKeysEventArgs(IReadOnlyCollection<object> modelKeys) => ModelKeys = modelKeys;
    public IReadOnlyCollection<object> ModelKeys { get; }
}

/// <summary>Single-asset placement: the user places instances of the placeholder model; observers get each placement.</summary>
public class PlaceholderCreationEventArgs : EventArgs, IObservable<mat4>
{
    private readonly List<IObserver<mat4>> _observers = [];
    private readonly Action? _onCompleted;

    public PlaceholderCreationEventArgs(PlaceholderModel? placeholderModel, Action? onCompleted = null)
    {
        PlaceholderModel = placeholderModel;
        _onCompleted = onCompleted;
    }

    public PlaceholderModel? PlaceholderModel { get; }
    public bool IsActive { get; private set; } = true;

    public IDisposable Subscribe(IObserver<mat4> observer)
    {
        _observers.Add(observer);
        return new ActionOnDispose(() => _observers.Remove(observer));
    }

    /// <summary>The user places one instance at the given transform.</summary>
    public void Place(mat4 transform)
    {
        if (!IsActive) throw new InvalidOperationException("The placement has ended.");
        foreach (var observer in _observers.ToList()) observer.OnNext(transform);
    }

    /// <summary>Ends the placement; observers are told it completed.</summary>
    public void Complete()
    {
        if (!IsActive) return;
        IsActive = false;
        foreach (var observer in _observers.ToList()) observer.OnCompleted();
        _onCompleted?.Invoke();
    }

    private sealed class ActionOnDispose(Action action) : IDisposable
    {
        public void Dispose() => action();
    }
}

/// <summary>
/// Multi-asset placement over an area chosen in the viewport. Observers get IsAreaSelected whenever the area changes
/// (selected, cleared) and OnCompleted when the placement ends.
/// </summary>
public class PlaceholderDistributionEventArgs : EventArgs, IObservable<bool>
{
    private readonly Scene _scene;
    private readonly List<IObserver<bool>> _observers = [];

    internal PlaceholderDistributionEventArgs(Scene scene)
    {
        _scene = scene;
        _scene.DistributionAreaChanged += OnAreaChanged;
    }

    public bool IsActive { get; private set; } = true;
    public bool IsAreaSelected => IsActive && _scene.DistributionArea is not null;

    public IDisposable Subscribe(IObserver<bool> observer)
    {
        _observers.Add(observer);
        return new Unsubscriber(() => _observers.Remove(observer));
    }

    /// <summary>Clears the selected area, so a new one can be chosen.</summary>
    public void Reset() => _scene.ClearDistributionArea();

    /// <summary>Ends the distribution.</summary>
    public void Complete()
    {
        if (!IsActive) return;
        IsActive = false;
        _scene.DistributionAreaChanged -= OnAreaChanged;
        _scene.ClearDistributionArea();
        foreach (var observer in _observers.ToList()) observer.OnCompleted();
    }

    private void OnAreaChanged(object? sender, EventArgs e)
    {
        foreach (var observer in _observers.ToList()) observer.OnNext(IsAreaSelected);
    }

    private sealed class Unsubscriber(Action action) : IDisposable
    {
        public void Dispose() => action();
    }

    /// <summary>Distributes the placeholder models over the distribution area: for each model key, the transforms of its instances.</summary>
    public Task<ImmutableDictionary<object, ImmutableArray<mat4>>> GeneratePlaceholderDistributionAsync(
        IEnumerable<object> placeholderModelKeys, MultiAssetPlacementDistributionType distributionType, float density,
        bool randomRotation, float maximumOverlap, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var keys = placeholderModelKeys.Distinct().ToArray();
        var area = _scene.DistributionArea;
        if (keys.Length == 0 || area is null || density <= 0)
            return Task.FromResult(ImmutableDictionary<object, ImmutableArray<mat4>>.Empty);
        var (min, max) = area.Value;
        vec2 size = max - min;
        int count = Math.Max(1, (int)Math.Round(size.x * size.y * density * (1 + Math.Clamp(maximumOverlap, 0, 1))));
        int columns = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(count)));
        var random = new Random(HashCode.Combine(min.x, min.y, max.x, max.y, count));
        var result = keys.ToDictionary(k => k, _ => ImmutableArray.CreateBuilder<mat4>());
        for (int i = 0; i < count; i++)
        {
            vec2 p = distributionType == MultiAssetPlacementDistributionType.Distributed
                ? min + new vec2((i % columns + 0.5f) / columns * size.x, (i / columns + 0.5f) / columns * size.y)
                : min + new vec2((float)random.NextDouble() * size.x, (float)random.NextDouble() * size.y);
            var transform = mat4.Translate(p.x, p.y, 0);
            if (randomRotation) transform *= mat4.RotateZ((float)(random.NextDouble() * 2 * Math.PI));
            result[keys[i % keys.Length]].Add(transform);
        }
        return Task.FromResult(result.ToImmutableDictionary(kv => kv.Key, kv => kv.Value.ToImmutable()));
    }
}
