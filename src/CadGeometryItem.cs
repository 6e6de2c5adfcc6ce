/*
 * Represents one placed CAD content instance as a scene item. The constructor derives a local
 * transform from the instance's transformation and packs everything that shapes the rendered mesh
 * into an immutable record key. It then exposes that key through ModelKey, which is what
 * GenerateModelAsync later casts back. Layer notifications about materials, alternative materials
 * and paper-model mode each build a new key with a `with` expression, and most of them raise a
 * ModelKey change. GenerateModel builds one submesh per front/back material pair, concatenating
 * vertex data and offsetting triangle indices. Selection, hover and visibility are read live from
 * the layer and its selection adapter on each access.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Runtime;
using Eltador.Cad.ExportedWorld;
using Eltador.Cad.FlatWorld;
using Eltador.ExtensionMethods;
using Eltador.RendererApi;
using static Eltador.RendererApi.EltadorAPI;
using Eltador.SceneModel;
using Eltador.ViewModels.PaperModel;
using GlmSharp;

namespace Eltador.ViewModels;

/// <summary>
/// Plays the paper-model, material and persistent-item roles the layer drives through those
/// interfaces, on top of being a visual scene item.
/// </summary>
public class CadGeometryItem : VisualSceneItem, IPaperModelItem, ICadMaterialItem, ICadPersistentItem
{
    /// <summary>
    /// Record equality compares each member, but ImmutableArray compares by its underlying array
    /// and ImmutableDictionary by reference, so a rebuilt faces array or materials dictionary with
    /// the same contents still counts as a different key.
    /// </summary>
    private record CadGeometryModelKey(
        FlatWorldMaterialId FrontMaterial,
        FlatWorldMaterialId BackMaterial,
        ImmutableArray<FlatWorldFace> Faces,
        BillboardConfiguration BillboardConfiguration,
        FamilyClass FamilyClass,
        ImmutableDictionary<FlatWorldMaterialId, WorldGraphMaterial> Materials,
        bool UseAlternativeMaterials,
        bool PaperModel,
        bool IsMirrored);

    /// <summary>
    /// Assigned only through UpdateModelKey, except for the paper-model toggle and a materials change
    /// that leaves the resolved materials equal, which swap the key directly.
    /// </summary>
    private CadGeometryModelKey _modelKey;

    /// <summary>
    /// The materials the model had at last generation.
    /// </summary>
    private HashSet<Material> _currentMaterials;

    /// <summary>
    /// True when at least one face resolves to a material whose alternative is a distinct object;
    /// while false, requests to switch to alternative materials are ignored.
    /// </summary>
    private bool _hasAlternativeMaterials;

    private CadPersistentId? _persistentId;

    /// <summary>
    /// Negates X only, so its determinant is -1 and applying it twice gives the identity.
    /// </summary>
    private static readonly mat4 MirrorTransform = mat4.Scale(-1.0f, 1.0f, 1.0f);

    public override string Name { get; }

    public FamilyClass FamilyClass { get; }

    public CadWorldLayer CadWorldLayer { get; }

    public FlatWorldContentInstanceId CadInstanceId { get; }

    protected override object ModelKey => _modelKey;

    public CadPersistentId? PersistentId
    {
        get => _persistentId;
        private set => SetProperty(ref _persistentId, value);
    }

    public override bool IsVisible => CadWorldLayer.FamilyClassVisibility[FamilyClass];

    /// <summary>
    /// With no selection adapter the item is never interactive; IsSelected and IsHovered fall back
    /// to false the same way.
    /// </summary>
    public override bool IsInteractive => CadWorldLayer.SelectionAdapter?.IsInteractive(this) ?? false;

    /// <summary>
    /// Only the AllExceptOverrides mode enables paper rendering; every other mode leaves it off.
    /// </summary>
    public bool IsPaperModelEnabled => CadWorldLayer.Scene.PaperModelMode == PaperModelMode.AllExceptOverrides;

    public bool IsSelected => CadWorldLayer.SelectionAdapter?.IsSelected(this) ?? false;

    public bool IsHovered => CadWorldLayer.SelectionAdapter?.IsHovered(this) ?? false;

    /// <summary>
    /// Not hovered and not selected gives null (no effect), not hovered but selected gives the
    /// selected effect, and hovering picks the hover variant that matches the selection state.
    /// </summary>
    public override IVisualEffect? Effect => IsHovered switch
    {
        false => IsSelected ? CadWorldLayer.Theme.SelectedEffect : null,
        true => IsSelected ? CadWorldLayer.Theme.HoverEffectSelected : CadWorldLayer.Theme.HoverEffectDefault
    };


    /// <summary>
    /// CadWorldLayer must be assigned before the key is built, because IsPaperModelEnabled reads
    /// the scene through it.
    /// </summary>
    public CadGeometryItem(
        CadWorldLayer layer,
        string name,
        FlatWorldContentInstanceId instanceId,
        FlatWorldContentInstance instance,
        ImmutableArray<FlatWorldFace> faces,
        BillboardConfiguration billboardConfiguration,
        bool useAlternativeMaterials,
        ImmutableDictionary<FlatWorldMaterialId, WorldGraphMaterial> materials)
        : base(layer.Scene)
    {
        CadWorldLayer = layer;
        Name = name;
        FamilyClass = instance.FamilyClass;
        CadInstanceId = instanceId;
        PersistentId = new CadPersistentId(instance.PersistentId);

        mat4 localTransform = instance.Transformation.ToFloatMat4();

        // A negative determinant of the upper-left 3x3 means the transform flips handedness; for
        // example a Scale(-1, 1, 1) gives -1, while a pure rotation gives +1.
        bool isMirrored = new mat3(localTransform).Determinant < 0;
        // For non-billboards the reflection is cancelled here and put back by the model's own
        // Transform in GenerateModel; billboards keep it here, so their key is not marked
        // mirrored. MirrorTransform is its own inverse, so localTransform *
        // Mirror * Mirror gives the original transform.
        if (isMirrored && billboardConfiguration == BillboardConfiguration.None)
        {
            localTransform *= MirrorTransform;
        }

        LocalTransform = localTransform;

        // Computed before the key because the key's UseAlternativeMaterials is the AND of this
        // flag and the requested value: a request of true on an item with no alternatives is
        // stored as false.
        _hasAlternativeMaterials = HasAlternativeMaterials(instance.FrontMaterial, instance.BackMaterial, faces, materials);
        // Going through UpdateModelKey also fills _currentMaterials, which the MemberNotNull
        // attribute lets the compiler accept for the constructor.
        UpdateModelKey(new CadGeometryModelKey(
                           instance.FrontMaterial,
                           instance.BackMaterial,
                           faces,
                           billboardConfiguration,
                           instance.FamilyClass,
                           materials,
                           _hasAlternativeMaterials && useAlternativeMaterials,
                           IsPaperModelEnabled,
                           isMirrored && billboardConfiguration == BillboardConfiguration.None));
    }

    internal void OnEffectChanged()
    {
        OnPropertyChanged(nameof(Effect));
    }

    /// <summary>
    /// Effect is notified as well, so anything bound to the visual effect re-reads it whenever
    /// interactivity changes.
    /// </summary>
    internal void OnIsInteractiveChanged()
    {
        OnPropertyChanged(nameof(IsInteractive));
        OnEffectChanged();
    }

    /// <summary>
    /// An empty face list yields false. Each face side is checked against the instance material it
    /// would inherit.
    /// </summary>
    private static bool HasAlternativeMaterials(FlatWorldMaterialId frontMaterial,
                                                FlatWorldMaterialId backMaterial,
                                                ImmutableArray<FlatWorldFace> faces,
                                                ImmutableDictionary<FlatWorldMaterialId, WorldGraphMaterial> materials)
    {
        return faces.Any(f => MaterialHasAlternative(f.MaterialFront, frontMaterial, materials)
                              || MaterialHasAlternative(f.MaterialBack, backMaterial, materials));
    }

    private static bool MaterialHasAlternative(FlatWorldMaterialId materialId,
                                               FlatWorldMaterialId parentMaterialId,
                                               ImmutableDictionary<FlatWorldMaterialId, WorldGraphMaterial> materials)
    {
        // A UseParentMaterial id is replaced by the instance's material before lookup. An id
        // missing from the dictionary counts as having no alternative, and an alternative that is
        // the same object as the main material does too.
        return materials.TryGetValue(materialId == FlatWorldMaterialId.UseParentMaterial ? parentMaterialId : materialId, out WorldGraphMaterial material)
               && !ReferenceEquals(material.MainMaterial, material.AlternativeMaterial);
    }

    internal void OnFamilyVisibilyChanged()
    {
        OnPropertyChanged(nameof(IsVisible));
    }

    /// <summary>
    /// Does nothing when the item has no alternatives or the value is unchanged, so no new key is
    /// raised in those cases.
    /// </summary>
    void ICadMaterialItem.UpdateAlternativeMaterials(bool newValue)
    {
        if (_hasAlternativeMaterials
            && _modelKey.UseAlternativeMaterials != newValue)
        {
            UpdateModelKey(_modelKey with { UseAlternativeMaterials = newValue });
        }
    }

    void ICadMaterialItem.OnMaterialsChanged(ImmutableDictionary<FlatWorldMaterialId, WorldGraphMaterial> newWorldGraphMaterials)
    {
        // The flag is recomputed against the new dictionary, and the alternative choice is taken
        // from the layer's current setting rather than the old key.
        _hasAlternativeMaterials = HasAlternativeMaterials(_modelKey.FrontMaterial, _modelKey.BackMaterial, _modelKey.Faces, newWorldGraphMaterials);
        CadGeometryModelKey newModelKey = _modelKey with
        {
            Materials = newWorldGraphMaterials,
            UseAlternativeMaterials = _hasAlternativeMaterials && CadWorldLayer.UseAlternativeMaterials
        };

        // Resolves the full material set, decals included, so it can be compared with the set from
        // the last generation.
        HashSet<Material> newMaterials = GetMaterials(newModelKey);

        // Did the materials actually change?
        if (!_currentMaterials.SetEquals(newMaterials))
        {
            UpdateModelKey(newModelKey, newMaterials);
        }
        else
        {
            // The resolved materials are equal, so no ModelKey change is raised, but the key is
            // still replaced so later `with` copies carry the new dictionary.
            _modelKey = newModelKey;
        }
    }

    [MemberNotNull(nameof(_modelKey), nameof(_currentMaterials))]
    private void UpdateModelKey(CadGeometryModelKey newModelKey, HashSet<Material>? newMaterials = null)
    {
        _modelKey = newModelKey;
        // A set passed in by the caller is reused so the materials are not resolved twice.
        _currentMaterials = newMaterials ?? GetMaterials(_modelKey);
        OnPropertyChanged(nameof(ModelKey));
    }

    void IPaperModelItem.OnPaperModelGlobalStateChanged(PaperModelMode mode)
    {
        // The state is read from the scene through IsPaperModelEnabled, and the call returns early
        // when the key already matches it.
        var isPaperModelEnabled = IsPaperModelEnabled;
        if (_modelKey.PaperModel == isPaperModelEnabled)
        {
            return;
        }

        // The key is swapped directly with a `with` copy rather than through UpdateModelKey, so
        // _currentMaterials is left as it was.
        _modelKey = _modelKey with { PaperModel = isPaperModelEnabled };
        OnPropertyChanged(nameof(ModelKey));
    }

    protected override Task<Model> GenerateModelAsync(object modelKey, CancellationToken cancellationToken = default)
    {
        // Generation runs synchronously and is returned as an already completed task.
        return Task.FromResult((Model)GenerateModel((CadGeometryModelKey)modelKey));
    }

    protected override void OnRendererMouseInteraction(EntityInteractionEventKind change, EntityMouseInteractionParams interactionParams)
    {
        // Mouse interaction is forwarded to the selection adapter and ignored when there is none.
        CadWorldLayer.SelectionAdapter?.OnRendererAssetMouseInteraction(this, change, interactionParams);
    }

    private RenderModel GenerateModel(CadGeometryModelKey modelKey)
    {
        return new RenderModel
        {
            BillboardType = modelKey.BillboardConfiguration != BillboardConfiguration.None ? RendererApi.BillboardType.Unified : RendererApi.BillboardType.None,
            FamilyClass = modelKey.FamilyClass,

            Meshes =
            [
                new RenderMesh
                {
                    // Faces are smoothed by the layer, then grouped by their raw front/back
                    // material id pair, so faces that inherit the instance material share a group.
                    // Each group becomes one submesh, and its materials are resolved from the
                    // group's first face.
                    Submeshes =
                    [
                        ..modelKey.Faces
                               .Select(CadWorldLayer.GetSmoothedFace)
                               .GroupBy(f => (f.MaterialFront, f.MaterialBack))
                               .Select(faces =>
                                      {
                                          // These counters are mutated by the lambdas below. They
                                          // stay correct only because each spread into a
                                          // collection expression enumerates its sequence exactly
                                          // once, in face order.
                                          int lastIndex = 0;
                                          int lastDecalStartIndex = 0;
                                          return new RenderSubmesh
                                          {
                                              Material = GetFrontMaterial(faces.First(), modelKey),
                                              BackMaterial = GetBackMaterial(faces.First(), modelKey),

                                              Vertices = [..faces.SelectMany(static f => f.Points)],
                                              Normals = [..faces.SelectMany(static f => f.Normals ?? throw new InvalidModelException("Cad Geometry face had no normals. They should have been auto-generated.", null!))],

                                              UVs = faces.Any(static f => f.UvsFront != null)
                                                      ? [..faces.SelectMany(static f => f.UvsFront ?? Enumerable.Repeat(default(vec2), f.Points.Length))]
                                                      : default,

                                              BacksideUVs = faces.Any(static f => f.UvsBack != null)
                                                                ? [..faces.SelectMany(static f => f.UvsBack ?? Enumerable.Repeat(default(vec2), f.Points.Length))]
                                                                : default,

                                              Indices = [
                                                  ..faces
                                                    .SelectMany(f =>
                                                               {
                                                                   // Indices are shifted by the points already emitted
                                                                   // for earlier faces in the group; for faces of 4
                                                                   // then 3 points, the second face's index 0 becomes
                                                                   // 4. The first face's array is reused unchanged.
                                                                   int[] t = (lastIndex == 0) ? f.TriangleIndices : [..f.TriangleIndices.Select(i => i + lastIndex)];
                                                                   // Advances by point count, not index count, because
                                                                   // Vertices holds every face's points back to back.
                                                                   lastIndex += f.Points.Length;
                                                                   return t;
                                                               })
                                              ],

                                              Decals = [
                                                  ..faces
                                                   .SelectMany(f =>
                                                               {
                                                                   // Each decal spans its whole face's index range. For
                                                                   // faces with 6 then 9 indices, decals on the second
                                                                   // face get IndexStart 6 and NumIndices 9.
                                                                   RenderSubmesh.Decal[] t = [..f.Decals.Select(decal => new RenderSubmesh.Decal
                                                                   {
                                                                       Material =
                                                                           GetMaterial(decal.Material, modelKey),
                                                                       IndexStart = lastDecalStartIndex,
                                                                       NumIndices = f.TriangleIndices.Length,
                                                                       UVs = (decal.Position.TopLeftUv, decal.Position.TopRightUv,
                                                                           decal.Position.BottomLeftUv, decal.Position.BottomRightUv)
                                                                   })];

                                                                   // Advances by the face's index count even when it
                                                                   // has no decals, keeping later faces' ranges aligned
                                                                   // with Indices.
                                                                   lastDecalStartIndex += f.TriangleIndices.Length;
                                                                   return t;
                                                               })
                                              ]
                                          };
                                      })
                    ]
                }
            ],

            Transform = modelKey.IsMirrored ? MirrorTransform : mat4.Identity
        };
    }

    /// <summary>
    /// Resolves materials the same way GenerateModel does, front, back and decal, skipping nulls.
    /// The result is the set OnMaterialsChanged compares against.
    /// </summary>
    private HashSet<Material> GetMaterials(CadGeometryModelKey modelKey)
    {
        var materials = new HashSet<Material>();
        foreach (FlatWorldFace face in modelKey.Faces)
        {
            Material? frontMaterial = GetFrontMaterial(face, modelKey);
            if (frontMaterial != null)
            {
                materials.Add(frontMaterial);
            }

            Material? backMaterial = GetBackMaterial(face, modelKey);
            if (backMaterial != null)
            {
                materials.Add(backMaterial);
            }

            foreach (FlatWorldDecal decal in face.Decals)
            {
                Material? decalMaterial = GetMaterial(decal.Material, modelKey);
                if (decalMaterial != null)
                {
                    materials.Add(decalMaterial);
                }
            }
        }

        return materials;
    }

    /// <summary>
    /// A face side marked UseParentMaterial falls back to the instance material stored in the key;
    /// GetBackMaterial below does the same for the back side.
    /// </summary>
    private Material? GetFrontMaterial(FlatWorldFace face, CadGeometryModelKey modelKey)
    {
        return GetMaterial(face.MaterialFront != FlatWorldMaterialId.UseParentMaterial ? face.MaterialFront : modelKey.FrontMaterial, modelKey);
    }

    private Material? GetBackMaterial(FlatWorldFace face, CadGeometryModelKey modelKey)
    {
        return GetMaterial(face.MaterialBack != FlatWorldMaterialId.UseParentMaterial ? face.MaterialBack : modelKey.BackMaterial, modelKey);
    }

    private Material? GetMaterial(FlatWorldMaterialId materialId, CadGeometryModelKey modelKey)
    {
        // The layer resolves the id using the key's dictionary and its alternative and paper
        // flags, so two keys that differ only in those flags can resolve the same id to different
        // materials.
        return CadWorldLayer.GetMaterial(new CadWorldLayer.MaterialKey
        {
            Id = materialId,
            Materials = modelKey.Materials,
            UseAlternativeMaterials = modelKey.UseAlternativeMaterials,
            PaperModel = modelKey.PaperModel
        });
    }
}
