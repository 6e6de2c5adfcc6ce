using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Eltador.BuildingPerformance;

namespace Eltador.ViewModels.BuildingPerformance;

/// <summary>
///     Wrapper for the Building Performance Analysis plugin.
/// </summary>
public interface IBuildingPerformanceEngine
{
    /// <summary>
    ///     Gets last result of Room detection.
    /// </summary>
    RoomDetectionResult? LastRoomDetection { get; }

    /// <summary>
    ///     Gets last result of Analysis.
    /// </summary>
    AnalysisResult? LastResult { get; }

    /// <summary>
    ///     Gets last error of Analysis.
    /// </summary>
    Exception? LastException { get; }

    /// <summary>
    ///     Returns true if the geometry used by the plugin is up-to-date with the SceneModel.
    /// </summary>
    bool IsLatestVersion { get; }

    /// <summary>
    ///     Raised after analysis started.
    /// </summary>
    event EventHandler? AnalysisStarted;

    /// <summary>
    ///     Raised during analysis progress with current progress percentage.
    /// </summary>
    event EventHandler<BuildingPerformanceAnalysisProgressEventArgs>? AnalysisProgress;

    /// <summary>
    ///     Raised after analysis completed with its results.
    /// </summary>
    event EventHandler<BuildingPerformanceAnalysisCompletedEventArgs>? AnalysisCompleted;

    /// <summary>
    ///     Raised when an exception occurred during analysis.
    /// </summary>
    event EventHandler<BuildingPerformanceAnalysisErrorEventArgs>? AnalysisError;

    /// <summary>
    ///     Raised when the analysis was canceled.
    /// </summary>
    event EventHandler? AnalysisCanceled;

    /// <summary>
    ///     Raised when the room detection completed with the result of room detection.
    /// </summary>
    event EventHandler<BuildingPerformanceRoomDetectionEventArgs>? RoomsDetected;

    /// <summary>
    ///     Raised when room configurations are changed either by user input or room detection result.
    /// </summary>
    event EventHandler<BuildingPerformanceRoomConfigsEventArgs>? RoomConfigsChanged;

    /// <summary>
    ///     Performs building performance analysis in background thread.
    /// </summary>
    /// <param name="settings">Settings used for the analysis.</param>
    Task PerformAnalysisAsync(BuildingPerformanceSettings settings);

    /// <summary>
    ///     Performs Room Detection in background thread.
    /// </summary>
    Task<RoomDetectionResult> DetectAsync();

    /// <summary>
    ///     Cancels analysis running in background thread, if any
    /// </summary>
    void CancelAnalysis();

    /// <summary>
    ///     Saves the rooms used to perform the last analysis.
    /// </summary>
    void SaveRooms(IEnumerable<RoomViewModel> rooms);
}
