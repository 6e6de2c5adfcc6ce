// Replacement for the maker's building-performance library (Eltador.BuildingPerformance): the data types of room detection, room configuration, analysis settings and analysis results.
using System.Collections.Immutable;
using GlmSharp;

namespace Eltador.BuildingPerformance;

/// <summary>Identifier of a detected room; stable across detections of the same geometry.</summary>
public readonly record struct RoomId(int Id)
{
    public override string ToString() => Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>Usage of a room; it selects the internal loads and schedules of the analysis.</summary>
public enum RoomType
{
    AtriumOrLobby,
    Auditorium,
    BankSaloon,
    Bathroom,
    Bedroom,
    Classroom,
    Corridor,
    DiningArea,
    Dormitory,
    DressingRoom,
    ExaminationRoom,
    ExhibitionSpace,
    FitnessCenter,
    FoodPreparationArea,
    GuestRoom,
    InternalParking,
    Kitchen,
    Laboratory,
    LaundryRoom,
    Library,
    LivingRoom,
    Lounge,
    MechanicalRoom,
    MeetingRoom,
    OpenPlanLivingKitchen,
    OpenPlanOffice,
    OperatingRoom,
    PatientRoom,
    Pharmacy,
    PrivateOffice,
    ReligiousFacility,
    Restroom,
    RetailSpace,
    SportArena,
    Stairwell,
    StorageRoom,
    Workshop,
}

/// <summary>Usage of the whole building; it selects the benchmark and the operating schedule.</summary>
public enum BuildingType
{
    SingleFamilyResidential,
    MultiFamilyResidential,
    Office,
    Education,
    Healthcare,
    Hotel,
    Retail,
    Restaurant,
    Warehouse,
    Industrial,
    Assembly,
    MixedUse,
}

/// <summary>A geographic position in degrees (WGS 84).</summary>
public sealed record GeoLocation
{
    public double Latitude { get; init; }
    public double Longitude { get; init; }
}

/// <summary>The building-level inputs of an analysis.</summary>
public sealed class BuildingPerformanceSettings
{
    public GeoLocation GeoLocation { get; init; } = new();
    public BuildingType BuildingType { get; init; }
    public int YearOfConstruction { get; init; }
    public int? YearOfLastRenovation { get; init; }
    /// <summary>Rotation of the model against north, in degrees, or null when unknown.</summary>
    public double? Rotation { get; init; }
}

/// <summary>A change of a room's name and type, sent to or coming from the analysis engine.</summary>
public readonly record struct RoomConfigUpdate(RoomId Id, string? Name, RoomType? Type);

/// <summary>Placement of a room's mesh in the world.</summary>
public readonly record struct RoomTransformation(vec3 Translation, mat3 RotationScale);

/// <summary>Triangle mesh of a room's volume, relative to its transformation.</summary>
public sealed record RoomMesh(ImmutableArray<vec3> Vertices, ImmutableArray<uint> Indices);

/// <summary>Shape and placement of a detected room.</summary>
public sealed record RoomGeometry(RoomTransformation Transform, RoomMesh Mesh);

/// <summary>A building found by room detection.</summary>
public sealed record DetectedBuilding
{
    public int Id { get; init; }
    /// <summary>Floor area of all rooms of the building, in m².</summary>
    public double Area { get; init; }
}

/// <summary>A storey of a detected building.</summary>
public sealed record DetectedFloor
{
    /// <summary>Index of the building in <see cref="RoomDetectionResult.Buildings"/>.</summary>
    public int BuildingIndex { get; init; }
    /// <summary>Zero-based storey of the building, counted from the lowest floor.</summary>
    public int Level { get; init; }
    /// <summary>Height of the floor surface, in metres.</summary>
    public double Elevation { get; init; }
    /// <summary>Storey height up to the next floor, in metres.</summary>
    public double Height { get; init; }
    /// <summary>Floor area of the rooms of the storey, in m².</summary>
    public double Area { get; init; }
}

/// <summary>A room found by room detection.</summary>
public sealed record DetectedRoom
{
    public RoomId Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public RoomType? Type { get; init; }
    /// <summary>Index of the building in <see cref="RoomDetectionResult.Buildings"/>.</summary>
    public int BuildingIndex { get; init; }
    /// <summary>Index of the floor in <see cref="RoomDetectionResult.Floors"/>.</summary>
    public int FloorIndex { get; init; }
    /// <summary>Floor area, in m².</summary>
    public double Area { get; init; }
    /// <summary>Room height, in metres.</summary>
    public double Height { get; init; }
    /// <summary>Length of the room's outline, in metres.</summary>
    public double Perimeter { get; init; }
    public RoomGeometry Geometry { get; init; } = new(new RoomTransformation(vec3.Zero, mat3.Identity), new RoomMesh([], []));
}

/// <summary>The rooms, floors and buildings found in one world snapshot.</summary>
public readonly record struct RoomDetectionResult(
    ImmutableArray<DetectedRoom> Rooms,
    ImmutableArray<DetectedFloor> Floors,
    ImmutableArray<DetectedBuilding> Buildings);

/// <summary>A value with the deciles of comparable buildings (ascending).</summary>
public sealed record ValueWithBenchmarks(double Value, ImmutableArray<double> BenchmarkDeciles);

/// <summary>Annual energy by end use, in kWh.</summary>
public sealed record EnergyEndUse
{
    public double TotalHeating { get; init; }
    public double TotalCooling { get; init; }
    public double TotalHotWater { get; init; }
    public double TotalLighting { get; init; }
    public double TotalEquipment { get; init; }
    public double Total => TotalHeating + TotalCooling + TotalHotWater + TotalLighting + TotalEquipment;
}

/// <summary>Fractions of the occupied hours in which a room is too cold, comfortable or too hot (they sum to 1).</summary>
public sealed record ComfortEvaluation(double TooCold, double Comfortable, double TooHot);

/// <summary>Analysis result of one room; energies in kWh per year, peaks in kW.</summary>
public sealed record AnalyzedRoom
{
    public RoomId Id { get; init; }
    public double AnnualHeatingEnergy { get; init; }
    public double AnnualCoolingEnergy { get; init; }
    public double HeatingPeak { get; init; }
    public double CoolingPeak { get; init; }
    /// <summary>Annual solar gains, in kWh.</summary>
    public double SolarGains { get; init; }
    /// <summary>Annual internal gains (people, lighting, equipment), in kWh.</summary>
    public double InternalGains { get; init; }
    public ComfortEvaluation? AnnualComfort { get; init; }
    public ComfortEvaluation? HottestDayComfort { get; init; }
    public ComfortEvaluation? ColdestDayComfort { get; init; }
}

/// <summary>Analysis result of one building.</summary>
public sealed record AnalyzedBuilding
{
    public int Id { get; init; }
    public double HeatingPeak { get; init; }
    public double CoolingPeak { get; init; }
    /// <summary>Annual emissions, in kg CO₂.</summary>
    public double CarbonEmission { get; init; }
    /// <summary>Energy use intensity, in kWh/m² per year.</summary>
    public ValueWithBenchmarks EnergyUseIntensity { get; init; } = new(0, []);
    public EnergyEndUse EnergyEndUse { get; init; } = new();
}

/// <summary>Analysis result of everything analysed.</summary>
public sealed record AnalyzedWorld
{
    public double HeatingPeak { get; init; }
    public double CoolingPeak { get; init; }
    /// <summary>Annual emissions, in kg CO₂.</summary>
    public double CarbonEmission { get; init; }
    /// <summary>Energy use intensity, in kWh/m² per year.</summary>
    public ValueWithBenchmarks EnergyUseIntensity { get; init; } = new(0, []);
    public EnergyEndUse EnergyEndUse { get; init; } = new();
}

/// <summary>Result of an analysis; buildings and rooms are in the order of the room detection they were computed from.</summary>
public readonly record struct AnalysisResult(
    AnalyzedWorld World,
    ImmutableArray<AnalyzedBuilding> Buildings,
    ImmutableArray<AnalyzedRoom> Rooms);
