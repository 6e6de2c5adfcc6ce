/*
 * Immutable record for one end-use category: its label, value, fraction and chart colour.
 */
namespace Eltador.ViewModels.BuildingPerformance;

public record EnergyUseItem(
    string Name,
    double Value,
    double Percentage,
    SkiaSharp.SKColor Color);
