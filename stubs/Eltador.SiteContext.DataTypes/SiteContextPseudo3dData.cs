// Replacement for the maker's site-context library (Eltador.SiteContext.DataTypes): map elements as downloaded (outlines and heights), before they are built into meshes.
using GlmSharp;
using Newtonsoft.Json;

namespace Eltador.SiteContext.DataTypes;

[JsonConverter(typeof(KnownSubtypeJsonConverter))]
public abstract record SiteContextPseudo3dData
{
    public SiteContextMetaData MetaData { get; init; } = SiteContextElevationMetaData.Default;
    /// <summary>Outline (buildings, landmarks) or centre line (streets), in metres relative to the area centre: x east, y north.</summary>
    public dvec2[] Points { get; init; } = [];
}

public sealed record SiteContextBuildingData : SiteContextPseudo3dData
{
    public double Height { get; init; }
}

public sealed record SiteContextLandmarkData : SiteContextPseudo3dData
{
    public double Height { get; init; }
}

public sealed record SiteContextStreetData : SiteContextPseudo3dData
{
    public double Width => ((SiteContextStreetMetaData)MetaData).Width;
}
