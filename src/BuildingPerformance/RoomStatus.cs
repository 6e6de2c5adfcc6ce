namespace Eltador.ViewModels.BuildingPerformance;

/// <summary>
/// Status of room comfort evaluation
/// </summary>
public enum RoomStatus
{
    /// <summary>
    /// Outcome of a room comfort check.
    /// </summary>
    Passed,
    Failed
}
