// Replacement for the maker's site-context library (Eltador.SiteContext.DataTypes): the metadata of the imported map elements.
using System.Globalization;
using Newtonsoft.Json;

namespace Eltador.SiteContext.DataTypes;

public enum SiteContextMetaDataType
{
    Building,
    Street,
    Landmark,
    Elevation,
}

/// <summary>Identifies one element of a site context across imports and visibility settings.</summary>
public readonly record struct SiteContextMetaDataKey(long Id, SiteContextMetaDataType Type);

[JsonConverter(typeof(KnownSubtypeJsonConverter))]
public abstract record SiteContextMetaData
{
    public long Id { get; init; }
}

public sealed record SiteContextBuildingMetaData : SiteContextMetaData
{
    public string? Name { get; init; }
    public IDictionary<CultureInfo, string>? NameTranslations { get; init; }
    public string? HouseNumber { get; init; }
    public string? Street { get; init; }
    public double Height { get; init; }
}

public sealed record SiteContextStreetMetaData : SiteContextMetaData
{
    public string Name { get; init; } = string.Empty;
    public IDictionary<CultureInfo, string>? NameTranslations { get; init; }
    public double Width { get; init; }
}

public sealed record SiteContextLandmarkMetaData : SiteContextMetaData
{
    public string? Name { get; init; }
    public IDictionary<CultureInfo, string>? NameTranslations { get; init; }
    public LandmarkType LandmarkType { get; init; }
}

public sealed record SiteContextElevationMetaData : SiteContextMetaData
{
    public static SiteContextMetaData Default { get; } = new SiteContextElevationMetaData { Id = 0 };
}
