namespace Eltador.ViewModels.BuildingPerformance;

/// <summary>
/// The reason for AnalysisStateChange
/// </summary>
public enum AnalysisStateChangeSource
{
    /// <summary>
    /// The kinds of change that alter the analysis state.
    /// </summary>
    GeometryMaterial,
    Settings,
    RoomAssignment,
    AnalysisCompleted
}
