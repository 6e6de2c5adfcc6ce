// Replacement for the maker's building-performance library (Eltador.BuildingPerformance): the contract of the analysis engine ("Impact") that detects rooms and analyses them.
using System.Collections.Immutable;
using Eltador.Cad.FlatWorld;

namespace Eltador.BuildingPerformance;

public interface IBuildingPerformanceDriver
{
    /// <summary>True when the engine holds no usable room detection, so a detection must run even for an unchanged world.</summary>
    bool RoomDetectionRunRequired { get; }

    /// <summary>Raised with the room configurations that changed in the engine (names and types).</summary>
    event EventHandler<ImmutableArray<RoomConfigUpdate>>? RoomConfigsChanged;

    Task<RoomDetectionResult> DetectRoomsAsync(FlatWorldSnapshot snapshot, IProgress<double> progress, CancellationToken cancellationToken);

    /// <summary>Analyses the rooms of the last detection with the given building settings.</summary>
    Task<AnalysisResult> RunAnalysisAsync(BuildingPerformanceSettings settings, IProgress<double> progress, CancellationToken cancellationToken);

    /// <summary>Stores names and types of rooms; they are applied to the rooms of later detections.</summary>
    Task UpdateRoomConfigsAsync(ImmutableArray<RoomConfigUpdate> updates, CancellationToken cancellationToken);
}
