/*
 * Draws the heat map through the renderer's building performance API. Each update pairs the rooms
 * of the last analysis with the last room detection by id, maps each room's value for the active
 * energy type onto a five-entry colour table, and creates or modifies one placeholder room per
 * pair. The drawn ids are kept, so the next update deletes rooms that are gone and disabling
 * deletes them all. Updates run on enable, on a change of energy type and on each completed
 * analysis.
 */
using Eltador.BuildingPerformance;
using Eltador.RendererApi;
using Eltador.RendererApi.DataModel;
using GlmSharp;

namespace Eltador.ViewModels.BuildingPerformance;

/// <summary>
/// Heat map of the last analysis: colours every analysed room in the renderer by its value of the
/// active energy type, from blue (lowest) to red (highest). While it is enabled the room panel turns
/// its own highlighting off (through <see cref="BuildingPerformanceState.IsVisualizationEnabled"/>).
/// </summary>
public sealed class BuildingPerformanceRoomVisualizator : ObservableObject, IBuildingPerformanceRoomVisualizator
{
    /// <summary>Palette from low to high; a room's colour index selects one entry.</summary>
    private static readonly vec4[] ColorScale =
    [
        new(69 / 255f, 117 / 255f, 180 / 255f, 0.6f),
        new(145 / 255f, 191 / 255f, 219 / 255f, 0.6f),
        new(254 / 255f, 224 / 255f, 139 / 255f, 0.6f),
        new(244 / 255f, 165 / 255f, 130 / 255f, 0.6f),
        new(215 / 255f, 48 / 255f, 39 / 255f, 0.6f),
    ];

    private readonly IBuildingPerformanceEngine _buildingPerformanceEngine;
    private readonly BuildingPerformanceState _state;
    private readonly IEltadorInstance _eltador;
    /// <summary>
    /// Ids of the rooms now in the renderer, compared with each new set to find the rooms to
    /// delete.
    /// </summary>
    private readonly HashSet<uint> _drawnRoomIds = [];

    private RoomEnergyType? _activeEnergyType;
    private bool _isEnabled;

    public BuildingPerformanceRoomVisualizator(
        IBuildingPerformanceEngine buildingPerformanceEngine,
        BuildingPerformanceState state,
        IEltadorInstance eltador,
        IApplicationState applicationState)
    {
        _buildingPerformanceEngine = buildingPerformanceEngine;
        _state = state;
        _eltador = eltador;

        // A new result replaces the colours shown; a failed or cancelled run leaves the last ones.
        _buildingPerformanceEngine.AnalysisCompleted += WeakEventHandler.Build<BuildingPerformanceAnalysisCompletedEventArgs>(
            OnAnalysisCompleted,
            applicationState.CurrentModeSubscriptionLifetime,
            handler => _buildingPerformanceEngine.AnalysisCompleted -= handler);
    }

    public RoomEnergyType? ActiveEnergyType
    {
        get => _activeEnergyType;
        set
        {
            // Only a real change redraws; setting the same type again does nothing.
            if (SetProperty(ref _activeEnergyType, value))
                UpdateRooms();
        }
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        private set => SetProperty(ref _isEnabled, value);
    }

    public void EnableVisualization()
    {
        // The state flag goes first, so the panel removes its highlights before the heat map is drawn.
        _state.IsVisualizationEnabled = true;
        IsEnabled = true;
        UpdateRooms();
    }

    public void DisableVisualization()
    {
        IsEnabled = false;
        // Setting null runs UpdateRooms, which takes the removal path because IsEnabled is already
        // false; the RemoveRooms call below then finds no ids and returns.
        ActiveEnergyType = null;
        RemoveRooms();
        // Lowered last, mirroring EnableVisualization, so the heat map is gone before the flag
        // changes.
        _state.IsVisualizationEnabled = false;
    }

    public bool IsEnergyTypeDataZero(RoomEnergyType energyType)
    {
        // True when no analysis exists yet or every room's value is 0. A result with no rooms also
        // counts, since All is true for an empty list.
        return _buildingPerformanceEngine.LastResult is not { } result
            || result.Rooms.All(room => GetValue(room, energyType) == 0);
    }

    private void OnAnalysisCompleted(object? sender, BuildingPerformanceAnalysisCompletedEventArgs e)
    {
        UpdateRooms();
    }

    /// <summary>
    /// Comfort types show the share of uncomfortable hours, so that red always marks the rooms that
    /// need attention.
    /// </summary>
    private static double GetValue(AnalyzedRoom room, RoomEnergyType energyType) => energyType switch
    {
        RoomEnergyType.AnnualHeatingEnergy => room.AnnualHeatingEnergy,
        RoomEnergyType.AnnualCoolingEnergy => room.AnnualCoolingEnergy,
        RoomEnergyType.PeakLoadHeatingEnergy => room.HeatingPeak,
        RoomEnergyType.PeakLoadCoolingEnergy => room.CoolingPeak,
        RoomEnergyType.Solar => room.SolarGains,
        RoomEnergyType.InternalGains => room.InternalGains,
        RoomEnergyType.RoomComfortAnnual => 1 - (room.AnnualComfort?.Comfortable ?? 1),
        RoomEnergyType.RoomComfortHottestDay => 1 - (room.HottestDayComfort?.Comfortable ?? 1),
        RoomEnergyType.RoomComfortColdestDay => 1 - (room.ColdestDayComfort?.Comfortable ?? 1),
        _ => 0,
    };

    private void UpdateRooms()
    {
        if (!IsEnabled || ActiveEnergyType is not { } energyType
            || _buildingPerformanceEngine.LastResult is not { } result
            || _buildingPerformanceEngine.LastRoomDetection is not { } detection)
        {
            // Any missing piece clears the drawn rooms instead of leaving stale colours.
            RemoveRooms();
            return;
        }

        // Detected and analysed rooms are paired by id; rooms detected after the analysis are left out.
        var detectedById = detection.Rooms.ToDictionary(room => room.Id);
        var values = result.Rooms
            .Where(room => detectedById.ContainsKey(room.Id))
            .Select(room => (Room: detectedById[room.Id], Value: GetValue(room, energyType)))
            .ToList();

        using var scope = _eltador.BeginApiScope();
        // Without the API the method returns before touching _drawnRoomIds, so the recorded ids
        // stay for a later update or removal.
        if (!scope.TryGetBuildingPerformanceApi(out var api))
            return;

        api.SetColorTable(ColorScale);

        // An empty pairing gives min = max = 0 and the loop draws nothing, so every earlier room
        // is deleted as stale.
        var min = values.Count > 0 ? values.Min(v => v.Value) : 0;
        var max = values.Count > 0 ? values.Max(v => v.Value) : 0;
        var drawn = new HashSet<uint>();

        // Values are scaled to the range 0 to 4 and rounded. With min 10 and max 50, value 30
        // gives 0.5 × 4 = 2, and value 35 gives 2.5, which Math.Round's default to-even rounding
        // makes 2.
        foreach (var (room, value) in values)
        {
            // Equal values all get the lowest colour.
            var colorIndex = max > min
                ? (uint)Math.Round((value - min) / (max - min) * (ColorScale.Length - 1))
                : 0u;

            var (data, transformation) = GeneratePlaceholder(room);
            // Allocate fills this callback through ref, and the finally block calls it once the
            // room is sent, even when CreateOrModifyRoom throws.
            Action deallocateHandle = default!;
            var pointers = PlaceholderGeometryParams.Allocate(data, ref deallocateHandle);
            try
            {
                var geometry = new BuildingPerformanceGeometryParams
                {
                    VertexBuffer = pointers.VertexBuffer,
                    VertexBufferSize = pointers.VertexBufferSize,
                    IndexBuffer = pointers.IndexBuffer,
                    IndexBufferSize = pointers.IndexBufferSize
                };
                // The room's numeric id, cast to uint, is the key for this room in the renderer
                // and for its later deletion.
                api.CreateOrModifyRoom((uint)room.Id.Id, transformation, geometry, colorIndex);
                drawn.Add((uint)room.Id.Id);
            }
            finally
            {
                deallocateHandle();
            }
        }

        // Rooms drawn last time but absent now are deleted from the renderer.
        foreach (var staleId in _drawnRoomIds.Except(drawn))
            api.DeleteRoom(staleId);

        _drawnRoomIds.Clear();
        _drawnRoomIds.UnionWith(drawn);
    }

    private void RemoveRooms()
    {
        // With nothing drawn, no API scope is opened.
        if (_drawnRoomIds.Count == 0)
            return;

        using var scope = _eltador.BeginApiScope();
        if (scope.TryGetBuildingPerformanceApi(out var api))
        {
            foreach (var id in _drawnRoomIds)
                api.DeleteRoom(id);
        }

        // Cleared even when the API could not be reached, so those ids are not deleted later.
        _drawnRoomIds.Clear();
    }

    private static (PlaceholderData Data, PlaceholderTransformation Transformation) GeneratePlaceholder(DetectedRoom room)
    {
        var geometry = room.Geometry;
        var data = new PlaceholderData();
        var indexCollector = new IndexCollector(-1, -1);

        // All mesh vertices and indices go into one index collector, with each index converted to
        // int.
        data.Vertices.AddRange(geometry.Mesh.Vertices);
        indexCollector.Indices.AddRange(geometry.Mesh.Indices.Select(index => (int)index));
        data.IndexCollectors.Add(indexCollector);

        var transformation = new PlaceholderTransformation
        {
            Translation = geometry.Transform.Translation.ToArray(),
            RotationScale = geometry.Transform.RotationScale.ToArray()
        };

        return (data, transformation);
    }
}
