/*
 * Event data that records whether the building performance visualization is switched on, fixed at
 * construction.
 */
namespace Eltador.ViewModels
{
    public class BuildingPerformanceVisualizationEventArgs : System.EventArgs
    {
        public bool IsVisualizationActive { get; }

        public BuildingPerformanceVisualizationEventArgs(bool isVisualizationEnabled)
        {
            IsVisualizationActive = isVisualizationEnabled;
        }
    }
}
