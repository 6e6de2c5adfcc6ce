/*
 * Carries the finished AnalysisResult of a building performance analysis to handlers of its
 * completion event.
 */
using Eltador.BuildingPerformance;

namespace Eltador.ViewModels.BuildingPerformance;

public class BuildingPerformanceAnalysisCompletedEventArgs : EventArgs
{
    public BuildingPerformanceAnalysisCompletedEventArgs(AnalysisResult result)
    {
        Result = result;
    }

    public AnalysisResult Result { get; }
}
