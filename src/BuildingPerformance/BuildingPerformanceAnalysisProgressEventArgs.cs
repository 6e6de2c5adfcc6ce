/*
 * Carries a progress value for a running building performance analysis; the code places no range
 * on it.
 */
namespace Eltador.ViewModels.BuildingPerformance;

public class BuildingPerformanceAnalysisProgressEventArgs : EventArgs
{
    public BuildingPerformanceAnalysisProgressEventArgs(double progress)
    {
        Progress = progress;
    }

    public double Progress { get; }
}
