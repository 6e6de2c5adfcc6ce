/*
 * Wraps the exception from a failed building performance analysis so error event handlers can
 * receive it.
 */
namespace Eltador.ViewModels.BuildingPerformance;

public class BuildingPerformanceAnalysisErrorEventArgs : EventArgs
{
    public BuildingPerformanceAnalysisErrorEventArgs(Exception exception)
    {
        Exception = exception;
    }

    public Exception Exception { get; }
}
