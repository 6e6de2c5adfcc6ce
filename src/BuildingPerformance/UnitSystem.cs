/*
 * Selects whether values are shown in metric or imperial units.
 */
namespace Eltador.ViewModels.BuildingPerformance;

public enum UnitSystem
{
    Metric = 0,
    Imperial = 1
}
