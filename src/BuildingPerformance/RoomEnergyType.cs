namespace Eltador.ViewModels.BuildingPerformance;

/// <summary>
///    Represents the available energy types for visualization.
/// </summary>
public enum RoomEnergyType
{
    /// <summary>
    /// Energy types selectable for visualization; the last three are comfort evaluations.
    /// </summary>
    AnnualHeatingEnergy,
    AnnualCoolingEnergy,
    PeakLoadHeatingEnergy,
    PeakLoadCoolingEnergy,
    Solar,
    InternalGains,
    RoomComfortAnnual,
    RoomComfortHottestDay,
    RoomComfortColdestDay
}
