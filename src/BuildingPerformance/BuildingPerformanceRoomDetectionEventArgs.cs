/*
 * Carries a room detection result to RoomsDetected listeners, including the empty result sent
 * after failures.
 */
using Eltador.BuildingPerformance;

namespace Eltador.ViewModels.BuildingPerformance;

public class BuildingPerformanceRoomDetectionEventArgs(RoomDetectionResult detectionResult) : EventArgs
{
    public RoomDetectionResult Result { get; } = detectionResult;
}
