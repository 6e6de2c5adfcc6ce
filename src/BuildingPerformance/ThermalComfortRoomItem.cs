/*
 * Represents one room of a thermal comfort layer as an interactive scene item whose model key is
 * its RoomId. Each generation method casts that key back to RoomId, looks the room up on the layer
 * and turns the room geometry's transform, and sometimes its mesh, into renderer data. Renderer
 * mouse events set the hover and selection flags. Each real change of a flag adds this item to, or
 * removes it from, the layer's HoveredItems or SelectedItems collection, which keeps that shared
 * state in step with the properties.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Eltador.BuildingPerformance;
using Eltador.RendererApi;
using Eltador.RendererApi.DataModel;
using Eltador.SceneModel;

using GlmSharp;

namespace Eltador.ViewModels.BuildingPerformance;

public class ThermalComfortRoomItem : VisualSceneItem
{
    /// <summary>
    /// Supplies the scene passed to the base constructor, the room lookup used by every generation
    /// method, and the shared hover and selection collections.
    /// </summary>
    private readonly ThermalComfortLayer _layer;
    private readonly RoomId _roomId;
    private readonly string _name;
    /// <summary>
    /// Changed only through IsSelected, so that OnSelectedChanged runs on every real change.
    /// </summary>
    private bool _isSelected;
    private bool _isHovered;

    public ThermalComfortRoomItem(ThermalComfortLayer layer, RoomId roomId, string name)
        : base(layer.Scene)
    {
        _layer = layer;
        _roomId = roomId;
        _name = name;
    }

    /// <summary>
    /// The unique identifier of this room.
    /// </summary>
    public RoomId RoomId => _roomId;

    /// <inheritdoc />
    public override string Name => _name;

    /// <inheritdoc />
    public override bool IsInteractive => true;

    /// <inheritdoc />
    public override PlaceholderInstanceMaterial PlaceholderInstanceMaterial => default;

    /// <inheritdoc />
    protected override object ModelKey => _roomId;

    /// <summary>
    /// Whether this room is selected.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // SetProperty returns false when the value is unchanged, so setting true twice touches
            // the layer's collection only once.
            if (SetProperty(ref _isSelected, value))
            {
                OnSelectedChanged();
            }
        }
    }

    /// <summary>
    /// Whether this room is hovered.
    /// </summary>
    public bool IsHovered
    {
        get => _isHovered;
        set
        {
            if (SetProperty(ref _isHovered, value))
            {
                // Runs only after the stored flag has changed, so OnHoveredChanged always sees the
                // new value.
                OnHoveredChanged();
            }
        }
    }

    /// <summary>
    /// Generates the placeholder geometry and transformation of a room.
    /// </summary>
    public (PlaceholderData PlaceholderData, PlaceholderTransformation Transformation) GeneratePlaceholder(object modelKey)
    {
        // Convert model key to RoomId
        var roomId = (RoomId)modelKey;

        // Retrieve room information
        var room = _layer.GetRoom(roomId);

        // Retrieve room geometry
        RoomGeometry geometry = room.Geometry;
        RoomTransformation transform = geometry.Transform;
        RoomMesh mesh = geometry.Mesh;

        var positions = mesh.Vertices;
        // Converts each mesh index to int lazily; the sequence is enumerated when AddRange below
        // consumes it.
        var indices = mesh.Indices.Select(index => (int)index);

        var placeholderData = new PlaceholderData();
        var indexCollector = new IndexCollector(-1, -1);

        // The vertices and indices are copied into the placeholder in the same order as the mesh,
        // so each index still refers to the same vertex.
        placeholderData.Vertices.AddRange(positions);

        indexCollector.Indices.AddRange(indices);
        placeholderData.IndexCollectors.Add(indexCollector);

        // Flattens translation and rotation-scale into arrays; GeneratePlaceholderTransformation
        // builds the same structure without touching the mesh.
        var placeholderTransform = new PlaceholderTransformation
        {
            Translation = transform.Translation.ToArray(),
            RotationScale = transform.RotationScale.ToArray()
        };

        return (placeholderData, placeholderTransform);
    }

    /// <summary>
    /// Generates the placeholder transformation of a room.
    /// </summary>
    public PlaceholderTransformation GeneratePlaceholderTransformation(object modelKey)
    {
        // Convert model key to RoomId
        var roomId = (RoomId)modelKey;

        // Retrieve room geometry
        var room = _layer.GetRoom(roomId);
        RoomGeometry geometry = room.Geometry;
        RoomTransformation transform = geometry.Transform;

        // Same transform conversion as in GeneratePlaceholder, for callers that only need the
        // room's placement.
        var placeholderTransform = new PlaceholderTransformation
        {
            Translation = transform.Translation.ToArray(),
            RotationScale = transform.RotationScale.ToArray()
        };

        return placeholderTransform;
    }

    /// <inheritdoc />
    protected override Task<Model?> GenerateModelAsync(object modelKey, CancellationToken cancellationToken = default)
    {
        // Convert model key to RoomId
        var roomId = (RoomId)modelKey;

        // Retrieve room info
        var room = _layer.GetRoom(roomId);

        // Retrieve room geometry
        RoomGeometry geometry = room.Geometry;
        RoomTransformation transform = geometry.Transform;
        RoomMesh mesh = geometry.Mesh;

        // Build transformation
        mat4 transformMatrix = mat4.Translate(transform.Translation) * new mat4(transform.RotationScale);

        // Prepare mesh data
        var vertices = mesh.Vertices;
        // Materialized into an immutable array because the mesh keeps the indices past this call.
        var indices = mesh.Indices.Select(index => (int)index).ToImmutableArray();

        var placeholderMesh = new PlaceholderMesh
        {
            Transform = transformMatrix,
            Vertices = vertices,
            Indices = indices
        };

        var model = new PlaceholderModel()
        {
            Meshes = [placeholderMesh]
        };

        // The model is built synchronously and returned as an already completed task.
        return Task.FromResult<Model?>(model);
    }

    /// <inheritdoc />
    protected override void OnRendererMouseInteraction(
        EntityInteractionEventKind change,
        EltadorAPI.EntityMouseInteractionParams interactionParams)
    {
        // Interaction kinds other than these three leave both flags unchanged.
        switch (change)
        {
            case EntityInteractionEventKind.MouseEnter:
                IsHovered = true;
                break;
            case EntityInteractionEventKind.MouseLeave:
                IsHovered = false;
                break;

            case EntityInteractionEventKind.MouseDown:
                // A click toggles the selection, so a second MouseDown on a selected room
                // deselects it.
                IsSelected = !IsSelected;
                break;
        }
    }

    private void OnSelectedChanged()
    {
        if (_isSelected)
        {
            // Adds this item to the layer's selection when the flag turns on.
            _layer.SelectedItems.TryAdd(this);
        }
        else
        {
            _layer.SelectedItems.Remove(this);
        }
    }

    private void OnHoveredChanged()
    {
        if (_isHovered)
        {
            // Mirrors OnSelectedChanged for the layer's HoveredItems collection.
            _layer.HoveredItems.TryAdd(this);
        }
        else
        {
            _layer.HoveredItems.Remove(this);
        }
    }
}
