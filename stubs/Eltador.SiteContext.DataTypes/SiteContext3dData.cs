// Replacement for the maker's site-context library (Eltador.SiteContext.DataTypes): the built 3D geometry of a site context.
using GlmSharp;
using Newtonsoft.Json;

namespace Eltador.SiteContext.DataTypes;

/// <summary>One triangle mesh: <see cref="TriangleIndices"/> index <see cref="Points"/> three by three.</summary>
public sealed record SiteContextMesh
{
    public dvec3[] Points { get; init; } = [];
    public int[] TriangleIndices { get; init; } = [];
    public SiteContextMaterial Material { get; init; } = new SiteContextWallMaterial();
    /// <summary>Meshes of one element that belong together (e.g. the walls and the roof of one building part).</summary>
    public int ModelPart { get; init; }
}

/// <summary>The meshes of one map element.</summary>
[JsonConverter(typeof(KnownSubtypeJsonConverter))]
public record SiteContext3dData
{
    public SiteContextMetaData MetaData { get; init; } = SiteContextElevationMetaData.Default;
    public SiteContextMesh[] Meshes { get; init; } = [];
}

/// <summary>The part of the terrain that lies on one triangle of the elevation mesh.</summary>
public sealed record SiteContextTerrainSegment : SiteContext3dData
{
    public int ElevationTriangleIndex { get; init; }
}

public sealed class ElevationData
{
    /// <summary>Vertices in metres relative to the area centre: x east, y north, z up.</summary>
    public dvec3[] Points { get; init; } = [];
    public int[] TriangleIndices { get; init; } = [];

    [JsonIgnore]
    public bool IsEmpty => Points.Length == 0 || TriangleIndices.Length == 0;
}
