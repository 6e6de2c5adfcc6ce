/*
 * Factors that convert metric building performance values to imperial values. To convert, multiply
 * the metric value by the factor; the temperature offset is the exception and is added.
 */
namespace Eltador.ViewModels.BuildingPerformance;
public static class UnitConversionConstants
{
    /// <summary>
    /// Temperature uses the factor and then the offset, for example 20 °C × 1.8 + 32 = 68 °F.
    /// </summary>
    public const double CelsiusToFahrenheitFactor = 1.8;
    public const double CelsiusToFahrenheitOffset = 32.0;
    public const double LitersToGallons = 0.264172;
    public const double SquareMetersToSquareFeet = 10.7639;
    public const double CubicMetersToCubicFeet = 35.3147;

    // Energy conversions
    public const double KiloWattHoursToBTUs = 3412.1416;
    /// <summary>
    /// This factor equals the kWh to BTU factor because 1 kW sustained for one hour is 1 kWh.
    /// </summary>
    public const double KiloWattsToBTUsPerHour = 3412.1416;

    // Energy per Area conversions
    public const double KilogramsPerSquareMeterToPoundsPerSquareFoot = 0.2048;
    public const double KilowattHoursPerSquareMeterToBTUsPerSquareFoot = 317.107;
    /// <summary>
    /// One L/s is about 2.1189 ft³/min, and dividing that by 10.7639 ft² per m² gives about 0.1969.
    /// </summary>
    public const double LitersPerSecondSquareMeterToCubicFeetPerMinuteSquareFoot = 0.1969;
    /// <summary>
    /// Equals KiloWattsToBTUsPerHour divided by 1000.
    /// </summary>
    public const double WattsToBTUsPerHour = 3.4121;

    /// <summary>
    /// About 3.4121 / 10.7639 ≈ 0.317.
    /// </summary>
    public const double WattPerSquareMeterToBTUsPerHourSquareFoot = 0.3171;
    /// <summary>
    /// Dividing the per-area factor by 1.8, because one kelvin step equals 1.8 °F steps, gives
    /// 0.3171 / 1.8 ≈ 0.1762.
    /// </summary>
    public const double WattPerSquareMeterKelvinToBTUsPerHourSquareFootFahrenheit = 0.1762;
    /// <summary>
    /// Factor between a percentage and its fraction, for example 45 and 0.45.
    /// </summary>
    public const double PercentToNumber = 100.0;
}
