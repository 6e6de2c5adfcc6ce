/*
 * Kinds of building performance report: summary or detailed.
 */
namespace Eltador.ViewModels.BuildingPerformance;

public enum ReportType
{
    Summary,
    Detailed,
}
