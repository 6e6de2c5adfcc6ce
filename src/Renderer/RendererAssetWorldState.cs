/*
 * Keeps in memory what was sent to one renderer: asset models by key; asset instances with
 * transformation and read-only flag; replacement models and instances in their own maps; and
 * placeholder models with each instance's transformation and type. All maps are read and changed
 * only under one lock, and queries return copies, so callers can iterate results without holding
 * the lock. Asset and replacement instance keys force the entity type to AssetInstance and
 * placeholder keys force it to Placeholder, so an id of any type finds its entry. Editing scopes
 * only count their nesting depth, which IsEditing exposes.
 */
using Eltador.Cad.Assets;
using Eltador.Renderer;
using Eltador.RendererApi;
using Eltador.ViewModels.RendererAssetLibrary;
using GlmSharp;

namespace Eltador.ViewModels.Renderer;

/// <summary>
/// Book-keeping of the asset models, asset instances and placeholders that were sent to the renderer. Changes made
/// inside an editing scope are applied at once; the state is one per renderer, so it must be a single instance.
/// </summary>
public sealed class RendererAssetWorldState : IRendererAssetWorldState
{
    private readonly object _lock = new();
    private readonly Dictionary<AssetModelKey, SentAssetModel> _models = new();
    private readonly Dictionary<RendererInstanceId, (SentModelInstance Instance, dmat4 Transformation, bool IsReadonly)> _assetInstances = new();
    /// <summary>
    /// Replacement models are keyed by model id alone; removing one also drops its instances from
    /// _rpcInstances.
    /// </summary>
    private readonly Dictionary<int, SentModel> _rpcModels = new();
    private readonly Dictionary<RendererInstanceId, (SentModelInstance Instance, dmat4 Transformation)> _rpcInstances = new();
    private readonly Dictionary<AssetModelKey, PlaceholderModel> _placeholderModels = new();
    private readonly Dictionary<RendererInstanceId, (PlaceholderTransformation Transformation, PlaceholderModelType Type)> _placeholderInstances = new();
    /// <summary>
    /// Nesting depth of open editing scopes, changed through Interlocked so scopes can be opened
    /// and disposed on any thread.
    /// </summary>
    private int _editingDepth;

    public IEnumerable<AssetModelKey> GetSentAssetsIdsForSourceType(AssetSourceType source)
    {
        // ToArray takes a snapshot under the lock, so the caller's enumeration cannot meet a
        // concurrent change.
        lock (_lock) return _models.Keys.Where(k => k.Source == source).ToArray();
    }

    public bool TryGetModel(AssetModelKey key, out SentAssetModel model)
    {
        lock (_lock) return _models.TryGetValue(key, out model!);
    }

    public bool TryGetModels(Guid variantId, AssetSourceType source, out ICollection<SentAssetModel> models)
    {
        // Scans every model, because the dictionary is keyed by the whole model key and not by
        // variant. The list is built under the lock and its count is read afterwards.
        lock (_lock)
            models = _models.Where(m => m.Key.VariantId == variantId && m.Key.Source == source).Select(m => m.Value).ToList();
        return models.Count > 0;
    }

    public void AddModel(SentAssetModel model)
    {
        // The model itself is used as its key, so adding a model with an existing key replaces the
        // earlier entry.
        lock (_lock) _models[model] = model;
    }

    /// <summary>Forgets models that have no instance left.</summary>
    public void RemoveUnusedModels()
    {
        lock (_lock)
        {
            // Only regular asset instances count as uses, compared by equality in a hash set;
            // replacement instances keep no model in the map.
            var used = _assetInstances.Values.Select(i => i.Instance.Model).ToHashSet();
            foreach (var key in _models.Where(m => !used.Contains(m.Value)).Select(m => m.Key).ToList())
                _models.Remove(key);
        }
    }

    public void ClearAllModels()
    {
        lock (_lock)
        {
            _models.Clear();
            _rpcModels.Clear();
        }
    }

    public void UnpinAllModels()
    {
        // Only placeholders that report being pinned are unpinned, and that list is copied before
        // Unpin is called.
        lock (_lock)
            foreach (var placeholder in _placeholderModels.Values.Where(p => p.IsPinned).ToList())
                placeholder.Unpin();
    }

    public void AddAssetInstance(SentModelInstance instance, dmat4 transformation, bool isReadonly)
    {
        lock (_lock) _assetInstances[ToAssetId(instance)] = (instance, transformation, isReadonly);
    }

    public bool TryGetAssetInstance(RendererInstanceId instanceId, out (SentModelInstance Instance, dmat4 Transformation) assetInstance)
    {
        lock (_lock)
        {
            // Regular asset instances are checked first; a replacement instance with the same ids
            // is returned only when no regular one exists.
            if (_assetInstances.TryGetValue(Normalize(instanceId), out var entry))
            {
                assetInstance = (entry.Instance, entry.Transformation);
                return true;
            }

            if (_rpcInstances.TryGetValue(Normalize(instanceId), out var rpc))
            {
                assetInstance = rpc;
                return true;
            }
        }

        assetInstance = default;
        return false;
    }

    public bool IsAssetInstanceReadOnly(RendererInstanceId instanceId)
    {
        // Replacement instances always count as read-only; a regular instance counts as read-only
        // only when it was added with the flag set.
        lock (_lock)
            return (_assetInstances.TryGetValue(Normalize(instanceId), out var entry) && entry.IsReadonly)
                   || _rpcInstances.ContainsKey(Normalize(instanceId));
    }

    public void RemoveAssetInstance(RendererInstanceId instanceId)
    {
        lock (_lock)
        {
            _assetInstances.Remove(Normalize(instanceId));
            _rpcInstances.Remove(Normalize(instanceId));
        }
    }

    public void ClearAllAssetInstances()
    {
        lock (_lock)
        {
            _assetInstances.Clear();
            _rpcInstances.Clear();
        }
    }

    public Guid GetVariantId(RendererInstanceId instanceId)
    {
        lock (_lock)
        {
            // Only a regular instance whose model is a SentAssetModel yields a variant here.
            // Otherwise the first placeholder model whose id equals the id's model id supplies the
            // variant of its key, and Guid.Empty means neither matched.
            if (_assetInstances.TryGetValue(Normalize(instanceId), out var entry) && entry.Instance.Model is SentAssetModel model)
                return model.VariantId;
            var placeholder = _placeholderModels.FirstOrDefault(p => p.Value.Id == instanceId.ModelId);
            return placeholder.Value != null ? placeholder.Key.VariantId : Guid.Empty;
        }
    }

    public void AddRpcReplacementModel(SentModel model)
    {
        lock (_lock) _rpcModels[model.ModelId] = model;
    }

    public void RemoveRpcReplacementModel(int modelId)
    {
        lock (_lock)
        {
            _rpcModels.Remove(modelId);
            // Instance keys store the model id as uint, so the int id is cast before comparing;
            // for model id 7, every instance keyed (7, n) is removed.
            foreach (var key in _rpcInstances.Keys.Where(k => k.ModelId == (uint)modelId).ToList())
                _rpcInstances.Remove(key);
        }
    }

    public void AddRpcReplacementAssetInstance(SentModelInstance instance, dmat4 transformation, bool isReadonly)
    {
        lock (_lock) _rpcInstances[ToAssetId(instance)] = (instance, transformation);
    }

    public bool TryGetPlaceholderModel(AssetModelKey key, out PlaceholderModel placeholderModel)
    {
        lock (_lock) return _placeholderModels.TryGetValue(key, out placeholderModel!);
    }

    public bool TryGetPlaceholderModel(RendererInstanceId instanceId, out PlaceholderModel placeholderModel)
    {
        lock (_lock)
        {
            // Only the model id of the argument is used; the first placeholder model with that id
            // is returned, or null with false.
            placeholderModel = _placeholderModels.Values.FirstOrDefault(p => p.Id == instanceId.ModelId)!;
            return placeholderModel != null;
        }
    }

    public void AddPlaceholderModel(AssetModelKey key, PlaceholderModel placeholderModel)
    {
        lock (_lock) _placeholderModels[key] = placeholderModel;
    }

    public void ClearAllPlaceholderModels()
    {
        lock (_lock)
        {
            _placeholderModels.Clear();
            _placeholderInstances.Clear();
        }
    }

    public AssetModelKey GetAssetKeyForPlaceholder(uint modelId)
    {
        lock (_lock)
        {
            // Linear search over the placeholder models; an unknown id throws KeyNotFoundException
            // instead of returning a default key.
            foreach (var (key, placeholder) in _placeholderModels)
                if (placeholder.Id == modelId)
                    return key;
        }

        throw new KeyNotFoundException($"No placeholder model with id {modelId}.");
    }

    public bool TryGetPlaceholderTransform(RendererInstanceId instanceId, out dmat4 transformation)
    {
        lock (_lock)
        {
            // The caller's entity type is replaced by Placeholder, so an id of another type with
            // the same numbers finds the entry too. When nothing is found, the identity matrix is
            // returned with false.
            if (_placeholderInstances.TryGetValue(ToPlaceholderId(instanceId.ModelId, instanceId.InstanceId), out var entry))
            {
                transformation = entry.Transformation.ToMatrix();
                return true;
            }
        }

        transformation = dmat4.Identity;
        return false;
    }

    public void AddPlaceholderInstance(PlaceholderModel placeholderModel, uint instanceId, PlaceholderTransformation transformation, PlaceholderModelType type)
    {
        lock (_lock)
        {
            // Re-adding an existing id overwrites its transformation and type and still increments
            // the model's instance count.
            _placeholderInstances[ToPlaceholderId(placeholderModel.Id, instanceId)] = (transformation, type);
            placeholderModel.IncrementInstanceCount();
        }
    }

    public void AddPlaceholderInstances(IEnumerable<(PlaceholderModel Placeholder, uint InstanceId, PlaceholderTransformation Transformation)> instances, PlaceholderModelType type)
    {
        // Each item goes through AddPlaceholderInstance and takes the lock on its own, so other
        // threads can see a batch that is only partly added.
        foreach (var (placeholder, instanceId, transformation) in instances)
            AddPlaceholderInstance(placeholder, instanceId, transformation, type);
    }

    public void UpdatePlaceholderInstance(PlaceholderModel placeholderModel, uint instanceId, PlaceholderTransformation transformation)
    {
        lock (_lock)
        {
            var id = ToPlaceholderId(placeholderModel.Id, instanceId);
            if (_placeholderInstances.TryGetValue(id, out var entry))
                _placeholderInstances[id] = (transformation, entry.Type);
        }
    }

    /// <summary>Removes the instance when it has the given type; the model counts one instance less.</summary>
    public void RemovePlaceholderInstance(PlaceholderModel placeholderModel, uint instanceId, PlaceholderModelType type)
    {
        bool removed;
        lock (_lock)
        {
            var id = ToPlaceholderId(placeholderModel.Id, instanceId);
            // The entry is removed only when its stored type equals the given one; an instance
            // whose type was changed by SetPlaceholderModelType is removed only with the new type.
            removed = _placeholderInstances.TryGetValue(id, out var entry) && entry.Type == type && _placeholderInstances.Remove(id);
        }

        // The count is decremented after the lock is released, and only when an entry was actually
        // removed.
        if (removed)
            placeholderModel.DecrementInstanceCount();
    }

    public void SetPlaceholderModelType(RendererInstanceId instanceId, PlaceholderModelType type)
    {
        lock (_lock)
        {
            var id = ToPlaceholderId(instanceId.ModelId, instanceId.InstanceId);
            if (_placeholderInstances.TryGetValue(id, out var entry))
                _placeholderInstances[id] = (entry.Transformation, type);
        }
    }

    public IEnumerable<uint> GetInstanceIds(long modelId, SceneEntityType type)
    {
        lock (_lock)
        {
            // The two placeholder types search placeholder instances; every other type searches
            // regular and replacement instances together.
            var source = type is SceneEntityType.Placeholder or SceneEntityType.PlaceholderModel
                ? _placeholderInstances.Keys
                : _assetInstances.Keys.Concat(_rpcInstances.Keys);
            return source.Where(k => k.ModelId == modelId).Select(k => k.InstanceId).ToArray();
        }
    }

    /// <summary>Groups changes; nested scopes end with the outermost one.</summary>
    public IDisposable BeginEditingScope()
    {
        Interlocked.Increment(ref _editingDepth);
        return new EditingScope(this);
    }

    public bool IsEditing => Volatile.Read(ref _editingDepth) > 0;

    private sealed class EditingScope(RendererAssetWorldState owner) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // Exchange makes Dispose run its decrement only once, even when a scope is disposed
            // twice. With two nested scopes the depth goes 2, 1, 0, and IsEditing turns false only
            // after both are disposed.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                Interlocked.Decrement(ref owner._editingDepth);
        }
    }

    private static RendererInstanceId ToAssetId(SentModelInstance instance) =>
        new((uint)instance.Model.ModelId, (uint)instance.InstanceId, SceneEntityType.AssetInstance);

    private static RendererInstanceId ToPlaceholderId(uint modelId, uint instanceId) =>
        new(modelId, instanceId, SceneEntityType.Placeholder);

    /// <summary>Instances are found by model and instance id, whatever entity type the caller's id names.</summary>
    private static RendererInstanceId Normalize(RendererInstanceId id) => id with { Type = SceneEntityType.AssetInstance };
}
