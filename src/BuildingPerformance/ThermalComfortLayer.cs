/*
 * Scene layer holding one ThermalComfortRoomItem per detected room. Rooms and items are kept in
 * two concurrent dictionaries keyed by RoomId and mirrored into the scene child collection.
 * HoveredItems and SelectedItems are observable sets: their change events set item flags and,
 * while highlighting is enabled, push placeholder geometry to the renderer's building-performance
 * API for hovered or selected rooms and delete it for the rest. Room mutations run inside a scene
 * batch update.
 */
using Eltador.BuildingPerformance;
using Eltador.RendererApi;
using Eltador.RendererApi.DataModel;
using Eltador.SceneModel;

using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Eltador.ViewModels.BuildingPerformance;

public class ThermalComfortLayer : SceneItem
{
    /// <summary>
    /// RGBA with 0.6 alpha. This is the only entry written to the API's color table when
    /// highlighting is enabled.
    /// </summary>
    private static readonly GlmSharp.vec4 ItemHighlightColor = new(0.04f, 0.62f, 0.86f, 0.6f);

    private readonly IEltadorInstance _eltador;
    private readonly SceneItemCollection _children;

    private bool _isHighlightEnabled;

    /// <summary>
    /// Kept in step with _items and _children. A room is listed in all three or in none.
    /// </summary>
    private readonly ConcurrentDictionary<RoomId, DetectedRoom> _rooms = new();
    private readonly ConcurrentDictionary<RoomId, ThermalComfortRoomItem> _items = new();

    public ThermalComfortLayer(EltadorScene scene, IEltadorInstance eltador) :
        base(scene)
    {
        _eltador = eltador;
        _children = GetOrCreateChildCollection();

        // The selection properties are initialized before the constructor body runs, so they
        // already exist here.
        HoveredItems.CollectionChanged  += OnHoveredItemsChanged;
        SelectedItems.CollectionChanged += OnSelectedItemsChanged;
    }

    public override string Name => "Thermal Comfort";
    public IReadOnlySceneItemCollection Items => _children;

    public bool IsHighlightEnabled
    {
        get => _isHighlightEnabled;
        set
        {
            if (SetProperty(ref _isHighlightEnabled, value))
            {
                // The palette is set before any geometry is pushed. Enabling redraws every item by
                // its flags, and disabling deletes highlight geometry for every item.
                if (_isHighlightEnabled)
                {
                    SetHighlightPalette();
                    UpdateItemHighlights();
                }
                else
                {
                    RemoveItemHighlights();
                }
            }
        }
    }

    public bool TryGetRoom(RoomId id, out DetectedRoom room)
    {
        return _rooms.TryGetValue(id, out room);
    }

    public DetectedRoom GetRoom(RoomId id)
    {
        // Indexer throws KeyNotFoundException for an unknown id. TryGetRoom is the non-throwing
        // form.
        return _rooms[id];
    }

    public bool TryGetItem(RoomId id, out ThermalComfortRoomItem item)
    {
        return _items.TryGetValue(id, out item);
    }

    public ThermalComfortRoomItem GetItem(RoomId id)
    {
        return _items[id];
    }

    public void AddRooms(IEnumerable<DetectedRoom> rooms)
    {
        using var _ = Scene.BeginBatchUpdate();

        foreach (var room in rooms)
        {
            // The item is built before the duplicate check. For a repeated id the first room is
            // kept and this item is discarded.
            var item = new ThermalComfortRoomItem(this, room.Id, room.Name);

            if (_rooms.TryAdd(room.Id, room) && _items.TryAdd(room.Id, item))
            {
                _children.Add(item);
            }
        }
    }

    public void RemoveRooms(IEnumerable<DetectedRoom> rooms)
    {
        using var _ = Scene.BeginBatchUpdate();

        foreach (var room in rooms)
        {
            // Removing from the selection sets first raises Remove events. These clear the item's
            // flags and, with highlighting on, delete its geometry before it leaves the children.
            if (_rooms.TryRemove(room.Id, out var _) && _items.TryRemove(room.Id, out var item))
            {
                SelectedItems.Remove(item);
                HoveredItems.Remove(item);
                _children.Remove(item);
            }
        }
    }

    public void UpdateRooms(IEnumerable<DetectedRoom> rooms)
    {
        // Cleared before _items. The Reset handlers walk _items.Values, so old items get their
        // flags and highlights reset while they are still listed.
        SelectedItems.Clear();
        HoveredItems.Clear();

        using var _ = Scene.BeginBatchUpdate();

        _children.Clear();
        _rooms.Clear();
        _items.Clear();

        foreach (var room in rooms)
        {
            var item = new ThermalComfortRoomItem(this, room.Id, room.Name);

            if (_rooms.TryAdd(room.Id, room) && _items.TryAdd(room.Id, item))
            {
                _children.Add(item);
            }
        }
    }

    public void ClearRooms()
    {
        // Same ordering as UpdateRooms, for the same reason.
        SelectedItems.Clear();
        HoveredItems.Clear();

        using var _ = Scene.BeginBatchUpdate();

        _children.Clear();
        _rooms.Clear();
        _items.Clear();
    }

    #region Room Selection and Hovering

    private void OnHoveredItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Only Add, Remove and Reset are handled. Replace and Move events are ignored.
        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add:
                // The lazy sequence is enumerated twice, once to set flags and once for
                // highlights, over the same NewItems list.
                var added = e.NewItems!.OfType<ThermalComfortRoomItem>();
                OnHoveredItemsAdded(added);
                break;

            case NotifyCollectionChangedAction.Remove:
                var removed = e.OldItems!.OfType<ThermalComfortRoomItem>();
                OnHoveredItemsRemoved(removed);
                break;

            case NotifyCollectionChangedAction.Reset:
                // A Reset carries no old items, so every known item recomputes IsHovered from the
                // set's current contents.
                OnHoveredItemsChanged(_items.Values);
                break;
        }
    }

    private void OnHoveredItemsAdded(IEnumerable<ThermalComfortRoomItem> items)
    {
        foreach (var item in items)
        {
            item.IsHovered = true;
        }

        if (_isHighlightEnabled)
        {
            UpdateItemHighlights(items);
        }
    }

    private void OnHoveredItemsRemoved(IEnumerable<ThermalComfortRoomItem> items)
    {
        foreach (var item in items)
        {
            item.IsHovered = false;
        }

        // Highlights depend on both flags, so unhovering a selected item redraws it rather than
        // deleting it.
        if (_isHighlightEnabled)
        {
            UpdateItemHighlights(items);
        }
    }

    private void OnHoveredItemsChanged(IEnumerable<ThermalComfortRoomItem> items)
    {
        foreach (var item in items)
        {
            item.IsHovered = HoveredItems.Contains(item);
        }

        if (_isHighlightEnabled)
        {
            UpdateItemHighlights(items);
        }
    }

    private void OnSelectedItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add:
                var added = e.NewItems!.OfType<ThermalComfortRoomItem>();
                OnSelectedItemsAdded(added);
                break;

            case NotifyCollectionChangedAction.Remove:
                var removed = e.OldItems!.OfType<ThermalComfortRoomItem>();
                OnSelectedItemsRemoved(removed);
                break;

            case NotifyCollectionChangedAction.Reset:
                // Same recompute as the hover Reset, here for IsSelected.
                OnSelectedItemsChanged(_items.Values);
                break;
        }
    }

    private void OnSelectedItemsAdded(IEnumerable<ThermalComfortRoomItem> items)
    {
        foreach (var item in items)
        {
            item.IsSelected = true;
        }

        if (_isHighlightEnabled)
        {
            UpdateItemHighlights(items);
        }
    }

    private void OnSelectedItemsRemoved(IEnumerable<ThermalComfortRoomItem> items)
    {
        foreach (var item in items)
        {
            item.IsSelected = false;
        }

        if (_isHighlightEnabled)
        {
            UpdateItemHighlights(items);
        }
    }

    private void OnSelectedItemsChanged(IEnumerable<ThermalComfortRoomItem> items)
    {
        foreach (var item in items)
        {
            item.IsSelected = SelectedItems.Contains(item);
        }

        if (_isHighlightEnabled)
        {
            UpdateItemHighlights(items);
        }
    }

    public ThermalComfortLayerSelection HoveredItems { get; } = new();
    public ThermalComfortLayerSelection SelectedItems { get; } = new();

    #endregion

    #region Room Highlighting

    private void SetHighlightPalette()
    {
        // If the API is unavailable in this scope, the update is skipped without error.
        using var scope = _eltador.BeginApiScope();

        if (scope.TryGetBuildingPerformanceApi(out var api))
        {
            api.SetColorTable([ItemHighlightColor]);
        }
    }

    private void UpdateItemHighlights(IEnumerable<ThermalComfortRoomItem> items)
    {
        using var scope = _eltador.BeginApiScope();

        if (scope.TryGetBuildingPerformanceApi(out var api))
        {
            foreach (var item in items)
            {
                var id = item.RoomId;

                // Each item in the sequence is either created or updated, or deleted, so one call
                // brings them all in line with their flags.
                if (item.IsSelected || item.IsHovered)
                {
                    var (data, transformation) = item.GeneratePlaceholder(id);

                    Action deallocateHandle = default!;

                    // Allocate fills deallocateHandle through the ref parameter, and the finally
                    // releases the buffers even if CreateOrModifyRoom throws.
                    var pointers = PlaceholderGeometryParams.Allocate(data, ref deallocateHandle);
                    try
                    {
                        var pointersData = new BuildingPerformanceGeometryParams
                        {
                            VertexBuffer = pointers.VertexBuffer,
                            VertexBufferSize = pointers.VertexBufferSize,
                            IndexBuffer = pointers.IndexBuffer,
                            IndexBufferSize = pointers.IndexBufferSize
                        };

                        // The renderer room key is the RoomId value cast to uint, the same key
                        // DeleteRoom uses.
                        api.CreateOrModifyRoom((uint)id.Id, transformation, pointersData, 0);
                    }
                    finally
                    {
                        deallocateHandle();
                    }
                }
                else
                {
                    api.DeleteRoom((uint)id.Id);
                }
            }
        }
    }

    private void UpdateItemHighlights()
    {
        UpdateItemHighlights(_items.Values);
    }

    private void RemoveItemHighlights(IEnumerable<ThermalComfortRoomItem> items)
    {
        using var scope = _eltador.BeginApiScope();

        if (scope.TryGetBuildingPerformanceApi(out var api))
        {
            foreach (var item in items)
            {
                // Deletes regardless of flags. Used when highlighting is turned off.
                api.DeleteRoom((uint)item.RoomId.Id);
            }
        }
    }

    private void RemoveItemHighlights()
    {
        RemoveItemHighlights(_items.Values);
    }

    #endregion
}

/// <summary>
/// Set-like wrapper over an ObservableCollection whose events are re-raised with the wrapper as
/// sender. Lookups and mutations lock the inner list, and its events fire while that lock is held.
/// Count and enumeration do not lock.
/// </summary>
public class ThermalComfortLayerSelection :
    ICollection<ThermalComfortRoomItem>,
    INotifyCollectionChanged
{
    private readonly ObservableCollection<ThermalComfortRoomItem> _items = [];

    public ThermalComfortLayerSelection()
    {
        // Re-raises with this as sender, so handlers see the wrapper rather than the inner list.
        _items.CollectionChanged += (_, args) => CollectionChanged?.Invoke(this, args);
    }

    public int Count => _items.Count;
    public bool IsReadOnly => false;

    public event NotifyCollectionChangedEventHandler? CollectionChanged;

    public bool Contains(RoomId id)
    {
        lock (_items)
        {
            // Linear scan comparing RoomId, for callers holding only an id.
            return _items.Any(item => item.RoomId == id);
        }
    }

    public bool Contains(ThermalComfortRoomItem item)
    {
        lock (_items)
        {
            return _items.Contains(item);
        }
    }

    public bool TryAdd(ThermalComfortRoomItem item)
    {
        lock (_items)
        {
            // The check and the add happen under one lock, so two concurrent calls cannot both add
            // the same item.
            if (_items.Contains(item))
            {
                return false;
            }

            _items.Add(item);
            return true;
        }
    }

    public void Add(ThermalComfortRoomItem item)
    {
        lock (_items)
        {
            // Unlike TryAdd, this does not reject duplicates. An item added twice is listed twice,
            // and one Remove takes out only one copy.
            _items.Add(item);
        }
    }

    public bool Remove(ThermalComfortRoomItem item)
    {
        lock (_items)
        {
            return _items.Remove(item);
        }
    }

    public void Clear()
    {
        lock (_items)
        {
            _items.Clear();
        }
    }

    public void CopyTo(ThermalComfortRoomItem[] array, int index)
    {
        lock (_items)
        {
            _items.CopyTo(array, index);
        }
    }

    public IEnumerator<ThermalComfortRoomItem> GetEnumerator()
    {
        // Returns the inner list's enumerator without locking or copying.
        return _items.GetEnumerator();
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }
}
