// Stand-in for the renderer host's exported-world tree (Eltador.WorldExport): the legacy world graph that the CAD export
// builds (instances of definitions with transforms and materials), entity paths through it, and the difference of two trees.
using System.Collections.Immutable;
using Eltador.Cad.ExportedWorld;
using Eltador.RendererApi;
using GlmSharp;

namespace Eltador.WorldExport;

/// <summary>A placed definition: its id, transform, materials (UseParentMaterial inherits) and flags.</summary>
public sealed record ExportedModelInstance
{
    public ExportId Id { get; init; }
    public ExportedModelDefinition Definition { get; init; } = new();
    public dmat4 Transformation { get; init; } = dmat4.Identity;
    public ExportId FrontMaterial { get; init; } = ExportId.UseParentMaterial;
    public ExportId BackMaterial { get; init; } = ExportId.UseParentMaterial;
    public bool IsVisible { get; init; } = true;
    public bool IsLayerVisible { get; init; } = true;
    public FamilyClass? FamilyClass { get; init; }
    /// <summary>Set on the instance that starts a group (e.g. a block or family).</summary>
    public ExportId? GroupId { get; init; }
    public bool IsReadonly { get; init; }
    public string? AssetParametricOptionsData { get; init; }
}

/// <summary>What an instance places: content (geometry, light, asset...) and sub-instances.</summary>
public sealed record ExportedModelDefinition
{
    public ExportId Id { get; init; }
    public ExportedModelContent? Content { get; init; }
    public IReadOnlyList<ExportedModelInstance> SubInstances { get; init; } = [];
}

/// <summary>One face of exported geometry.</summary>
public sealed record ExportedFace
{
    public vec3[] Points { get; init; } = [];
    public vec3[]? Normals { get; init; }
    public int[] TriangleIndices { get; init; } = [];
    public vec2[]? UvsFront { get; init; }
    public vec2[]? UvsBack { get; init; }
    public ExportedDecal[]? Decals { get; init; }
    public ExportId MaterialFront { get; init; } = ExportId.UseParentMaterial;
    public ExportId MaterialBack { get; init; } = ExportId.UseParentMaterial;
    public bool IsVisible { get; init; } = true;
    public bool IsLayerVisible { get; init; } = true;
}

public sealed record ExportedDecalPosition(vec2 TopLeftUv, vec2 TopRightUv, vec2 BottomLeftUv, vec2 BottomRightUv);

public sealed record ExportedDecal
{
    public ExportId Material { get; init; }
    public ExportedDecalPosition Position { get; init; } = new(vec2.Zero, vec2.Zero, vec2.Zero, vec2.Zero);
}

/// <summary>Geometry that comes from another (linked) document, with the materials it brings.</summary>
public sealed record ExportedGeometryFromExternalDocument : ExportedGeometry
{
    public IReadOnlyDictionary<ExportId, WorldGraphMaterial> Materials { get; init; } = ImmutableDictionary<ExportId, WorldGraphMaterial>.Empty;
}

/// <summary>The instance ids from the root to one instance.</summary>
public sealed class EntityPath : IEquatable<EntityPath>
{
    private readonly ImmutableArray<ExportId> _ids;

    public EntityPath(IEnumerable<ExportId> idsFromRoot)
    {
        _ids = [.. idsFromRoot];
        if (_ids.IsEmpty) throw new ArgumentException("An entity path needs at least one id.", nameof(idsFromRoot));
    }

    public ExportId InstanceId => _ids[^1];
    public EntityPath? Parent => _ids.Length > 1 ? new EntityPath(_ids.Take(_ids.Length - 1)) : null;
    public IReadOnlyList<ExportId> Ids => _ids;

    public EntityPath Append(ExportId id) => new(_ids.Add(id));

    public TreePath ToTreePath() => new(_ids);

    public bool Equals(EntityPath? other) => other is not null && _ids.SequenceEqual(other._ids);
    public override bool Equals(object? obj) => Equals(obj as EntityPath);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var id in _ids) hash.Add(id);
        return hash.ToHashCode();
    }

    public override string ToString() => string.Join("/", _ids);
}

public sealed record TreePath(IReadOnlyList<ExportId> PathFromRootToLeaf);

/// <summary>The accumulated state along a path: world transform, inherited materials, family class, group, read-only.</summary>
public sealed record EvaluatedEntityPath
{
    public dmat4 Transform { get; init; } = dmat4.Identity;
    public ExportId FrontMaterial { get; init; } = ExportId.NoMaterialAssigned;
    public ExportId BackMaterial { get; init; } = ExportId.NoMaterialAssigned;
    public FamilyClass FamilyClass { get; init; }
    public ExportId GroupId { get; init; }
    public bool IsReadonly { get; init; }
    public string? AssetParametricOptionsData { get; init; }

    public EvaluatedEntityPath Then(ExportedModelInstance instance) => new()
    {
        Transform = Transform * instance.Transformation,
        FrontMaterial = instance.FrontMaterial == ExportId.UseParentMaterial ? FrontMaterial : instance.FrontMaterial,
        BackMaterial = instance.BackMaterial == ExportId.UseParentMaterial ? BackMaterial : instance.BackMaterial,
        FamilyClass = instance.FamilyClass ?? FamilyClass,
        GroupId = instance.GroupId ?? GroupId,
        IsReadonly = IsReadonly || instance.IsReadonly,
        AssetParametricOptionsData = instance.AssetParametricOptionsData ?? AssetParametricOptionsData,
    };
}

/// <summary>A definition reached by a path, with the evaluated state of that path.</summary>
public sealed record PathedModelDefinition(EntityPath Path, EvaluatedEntityPath EvaluatedPath, ExportedModelDefinition Definition);

/// <summary>
/// The difference of two exported trees: paths to visible content that are gone or changed (RemovedPaths), and paths to
/// visible content that are new or changed (AddedModels). A path whose definition, transform or materials changed counts
/// as removed and added.
/// </summary>
public sealed class TreeDifferences
{
    public TreeDifferences(ExportedModelInstance? oldRoot, ExportedModelInstance? newRoot)
    {
        var before = Flatten(oldRoot);
        var after = Flatten(newRoot);
        RemovedPaths = before.Where(b => !after.TryGetValue(b.Key, out var a) || !Same(a, b.Value)).Select(b => b.Key).ToList();
        AddedModels = after.Where(a => !before.TryGetValue(a.Key, out var b) || !Same(a.Value, b)).Select(a => a.Value).ToList();
    }

    public IReadOnlyList<EntityPath> RemovedPaths { get; }
    public IReadOnlyList<PathedModelDefinition> AddedModels { get; }

    private static bool Same(PathedModelDefinition a, PathedModelDefinition b) =>
        ReferenceEquals(a.Definition, b.Definition) || (Equals(a.Definition.Content, b.Definition.Content) && a.EvaluatedPath == b.EvaluatedPath);

    private static Dictionary<EntityPath, PathedModelDefinition> Flatten(ExportedModelInstance? root)
    {
        var result = new Dictionary<EntityPath, PathedModelDefinition>();
        if (root is null) return result;
        var visiting = new HashSet<ExportedModelInstance>(ReferenceEqualityComparer.Instance);

        void Walk(ExportedModelInstance instance, EntityPath path, EvaluatedEntityPath evaluated)
        {
            if (!instance.IsVisible || !instance.IsLayerVisible || !visiting.Add(instance)) return;
            var here = evaluated.Then(instance);
            if (instance.Definition.Content is not null)
                result[path] = new PathedModelDefinition(path, here, instance.Definition);
            foreach (var child in instance.Definition.SubInstances)
                Walk(child, path.Append(child.Id), here);
            visiting.Remove(instance);
        }

        Walk(root, new EntityPath([root.Id]), new EvaluatedEntityPath());
        return result;
    }
}
