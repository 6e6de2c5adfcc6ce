/*
 * Holds the inputs that describe one building for performance analysis: its geolocated address
 * plus a nullable build year, renovation year and building type. Each init-only property is set
 * from the primary constructor parameter, so a copy can only be changed through a with expression.
 */
#pragma warning disable S6648
using Eltador.BuildingPerformance;
using Eltador.SiteContext;

namespace Eltador.ViewModels.BuildingPerformance;

[Serializable]
public struct BuildingPerformanceData(GeoLocationAddress location, int? buildYear, int? renovationYear, BuildingType? buildingType)
{
    public GeoLocationAddress Location { get; init; } = location;

    public int? BuildYear { get; init; } = buildYear;

    public int? RenovationYear { get; init; } = renovationYear;

    public BuildingType? BuildingType { get; init; } = buildingType;
}
