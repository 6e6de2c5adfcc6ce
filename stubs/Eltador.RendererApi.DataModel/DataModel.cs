// Stand-in for the renderer's API data model (Eltador.RendererApi.DataModel): index collectors, decals, placeholder and RPC
// data sent to the renderer.
using Eltador.RendererApi;
using GlmSharp;

namespace Eltador.RendererApi.DataModel;

public class IndexCollector
{
    public IndexCollector() { }

    public IndexCollector(int materialId, int backMaterialId = -1)
    {
        MaterialId = materialId;
        BackMaterialId = backMaterialId;
    }

    public int MaterialId { get; set; }
    public int BackMaterialId { get; set; } = -1;
    public uint LodStart { get; set; }
    public uint LodEnd { get; set; } = uint.MaxValue;
    public List<int> Indices { get; } = [];
}

public struct DecalData
{
    public int MaterialId { get; set; }
    public int IndexStart { get; set; }
    public int NumIndices { get; set; }
    public vec2 TopLeftUv { get; set; }
    public vec2 TopRightUv { get; set; }
    public vec2 BottomLeftUv { get; set; }
    public vec2 BottomRightUv { get; set; }
}

/// <summary>The outline mesh of a placeholder (vertices and one index collector).</summary>
/// <summary>Geometry sent to the renderer: vertices, normals, UVs and one index collector per material.</summary>
public class ModelData
{
    public FamilyClass FamilyClass { get; set; }
    public BillboardType BillboardFlags { get; set; }
    public List<IndexCollector> IndexCollectors { get; } = [];
    public List<vec3> Vertices { get; } = [];
    public List<vec3> Normals { get; } = [];
    public List<vec2> Uvs { get; set; }
    public List<vec2> BacksideUvs { get; set; }
    public List<DecalData> Decals { get; } = [];
    public int NumIndices { get; set; }

    /// <summary>Appends the other data's geometry, re-indexing its collectors behind the vertices already held.</summary>
    public void Add(ModelData other) => Add(other, mat4.Identity);

    public void Add(ModelData other, mat4 transformation)
    {
        int offset = Vertices.Count;
        var normalMatrix = new mat3(transformation);
        Vertices.AddRange(other.Vertices.Select(v => new vec3(transformation * new vec4(v, 1))));
        Normals.AddRange(other.Normals.Select(n => (normalMatrix * n).Normalized));
        if (other.Uvs != null) (Uvs ??= []).AddRange(other.Uvs);
        if (other.BacksideUvs != null) (BacksideUvs ??= []).AddRange(other.BacksideUvs);
        foreach (var collector in other.IndexCollectors)
        {
            var copy = new IndexCollector(collector.MaterialId, collector.BackMaterialId);
            copy.Indices.AddRange(collector.Indices.Select(i => i + offset));
            IndexCollectors.Add(copy);
        }
        Decals.AddRange(other.Decals);
        NumIndices += other.NumIndices;
    }
}

public class PlaceholderData : ModelData
{
}

/// <summary>An RPC object (Revit people/trees) with the asset file that replaces it.</summary>
public class RpcData
{
    public FamilyClass FamilyClass { get; set; }
    public string Guid { get; set; }
    public bool FitAabb { get; set; }
    public double HeightInFeet { get; set; }
    public string ReplacedContentFilename { get; set; }
    public dvec3 BbSize { get; set; }
    /// <summary>Drawn as paper (white) model.</summary>
    public bool IsWhiteMode { get; set; }
}
