/*
 * Presents a site-context layer's terrain in the scene in one of three forms: one merged mesh
 * child when editing is off, one child per terrain segment when editing is on, and a placeholder
 * child while the transformation tool is active. UpdateTerrain asks the lazily created builder for
 * new segments and swaps them into the sorted segment list by elevation triangle index. It then
 * refreshes the segment children's model keys and marks the merged mesh stale. Smooth per-vertex
 * normals of the elevation triangulation are computed once and interpolated onto every mesh point.
 * Changes to the child collection run under _terrainUpdateLock.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Eltador.RendererApi;
using Eltador.SiteContext;
using Eltador.SiteContext.DataTypes;
using Eltador.SiteContext.Elevation;
using Eltador.SiteContext.OpenStreetMap;
using Eltador.SceneModel;
using Eltador.ViewModels.PaperModel;
using GlmSharp;
using NetTopologySuite.Geometries;

namespace Eltador.ViewModels.SiteContext;

public partial class TerrainItem : SceneItem
{
    public static readonly SiteContextMetaDataKey MetaDataKey = new(SiteContextElevationMetaData.Default.Id, SiteContextMetaDataType.Elevation);

    private readonly SiteContextLayer _layer;
    /// <summary>
    /// Sorted by ElevationTriangleIndex in the constructor so that BinarySearch in UpdateTerrain
    /// works; entries are only replaced, so a TerrainSegmentItem's SegmentIndex stays a valid
    /// position.
    /// </summary>
    private readonly List<SiteContextTerrainSegment> _terrainSegments;
    /// <summary>
    /// Built on the first GenerateTerrainNormals call and keyed by vertex index into
    /// _elevationData.Points.
    /// </summary>
    private readonly Lazy<ImmutableDictionary<int, dvec3>> _elevationTrianglesSmoothNormals;
    private readonly ElevationData _elevationData;
    private readonly Lazy<SiteContextBuilder> _siteContextBuilder;
    private readonly MergedTerrainMeshItem _mergedTerrain;
    /// <summary>
    /// Set only while the transformation tool is active and elevation is not hidden by the layer's
    /// visibility.
    /// </summary>
    private TerrainPlaceholderItem? _terrainPlaceholder;
    private readonly Lock _terrainUpdateLock = new();
    /// <summary>
    /// Set by UpdateTerrain and cleared by MergedTerrainMeshItem.OnIsEditingEnabledChanged, which
    /// then bumps the merged mesh's key version, so the merged mesh regenerates on the next editing
    /// or tool toggle, not on every rebuild.
    /// </summary>
    private bool _mergedTerrainStale;
    /// <summary>
    /// Each consecutive triple in TriangleIndices is one triangle; its unit face normal is appended
    /// to the list of each of its three vertices, and each list is then summed and normalised. For
    /// example, a vertex shared by faces with normals (0,0,1) and (1,0,0) gets about
    /// (0.707,0,0.707). Vertices used by no triangle get no entry.
    /// </summary>
    private ImmutableDictionary<int, dvec3> GenerateElevationNormals()
    {
        var elevationNormals = new Dictionary<int, dvec3[]>();
        for (var index = 0; index < _elevationData.TriangleIndices.Length; index += 3)
        {
            var vertexIndices = Enumerable.Range(index, 3).Select(j => _elevationData.TriangleIndices[j])
                .ToArray();
            var points = vertexIndices.Select(v => _elevationData.Points[v]).ToArray();
            // The normal is normalised before it is stored, so every face counts equally whatever
            // its area.
            var weightedNormal = dvec3.Cross(points[2] - points[1], points[0] - points[1]).Normalized;
            var normalArray = new[] { weightedNormal };
            foreach (var vertexIndex in vertexIndices)
            {
                elevationNormals.AddOrUpdate(vertexIndex, _ => normalArray,
                    (_, vectors) => vectors.Concat(normalArray).ToArray());
            }
        }

        return elevationNormals.ToImmutableDictionary(kvp => kvp.Key, kvp => NormalisedAverage(kvp.Value));
    }
    private Material GetRenderGroundMaterial(bool paperModel) => _layer.GetRenderMaterial(GroundMaterial, paperModel);

    public override string Name => "Terrain";
    protected SceneItemCollection Children { get; }
    public Material GroundMaterial { get; }

    /// <summary>
    /// False while the transformation tool is active, even when elevation is not hidden; the
    /// placeholder is shown instead.
    /// </summary>
    public bool IsVisible => !SiteContextVisibilityEvaluator.IsHidden(SiteContextElevationMetaData.Default, _layer.Visibility) && !_layer.IsTransformationToolActive;

    // Terrain changes when editing enable/disable changes or when the child collection changes
    // in the case of edits themselves
    internal void OnIsEditingEnabledChanged()
    {
        // Notified before the children change so that a stale merged mesh gets its new key version
        // together with its visibility update.
        _mergedTerrain.OnIsEditingEnabledChanged();
        UpdateChildItems();
    }

    // Terrain will change as necessary with just a visibility change
    // so no need to invalidate Model separately (also because this
    // is never editable and not interactable).
    internal async Task OnVisbilityChangedAsync()
    {
        // Declared with using var, so the batch stays open until the method returns, including
        // across the awaited rebuild below.
        using var batchUpdate = Scene.BeginBatchUpdate();
        using (_terrainUpdateLock.EnterScope())
        {
            if (IsVisible)
            {
                // Avoids adding the merged mesh a second time when terrain was already visible.
                if (!Children.OfType<MergedTerrainMeshItem>().Any())
                {
                    Children.Add(_mergedTerrain);
                }
            }
            else
            {
                Children.Remove(_mergedTerrain);
            }

            // Sync terrain segments with visibility changes.
            foreach (var terrainSegmentItem in Children.OfType<TerrainSegmentItem>())
            {
                terrainSegmentItem.OnVisibilityChanged();
            }
        }
        // When transitioning from hidden To Visible, batch the terrain generation in Task.Run
        if (IsVisible)
        {
            // Runs after the lock scope has closed, because a Lock must be released by the thread
            // that entered it and the await may resume elsewhere.
            await Task.Run(UpdateTerrain);
        }
    }

    /// <summary>
    /// Adds one TerrainSegmentItem per list position when editing is on, and removes every segment
    /// item when it is off.
    /// </summary>
    private void UpdateChildItems()
    {
        using var lockScope = _terrainUpdateLock.EnterScope();
        if (_layer.IsEditingEnabled)
        {
            Children.AddRange(Enumerable.Range(0, _terrainSegments.Count)
                .Select(i => new TerrainSegmentItem(this, i)));
        }
        else
        {
            Children.RemoveRange(Children.OfType<TerrainSegmentItem>());
        }
    }

    public TerrainItem(SiteContextLayer layer, IEnumerable<SiteContextTerrainSegment> terrainSegments, ElevationData elevationData, Material terrainMaterial, Lazy<SiteContextBuilder> siteContextBuilder)
        : base(layer.Scene)
    {
        _layer = layer;
        // The incoming order does not matter; the list is re-sorted here.
        _terrainSegments = terrainSegments.OrderBy(ts => ts.ElevationTriangleIndex).ToList();
        _elevationData = elevationData;
        _elevationTrianglesSmoothNormals = new Lazy<ImmutableDictionary<int, dvec3>>(GenerateElevationNormals);
        GroundMaterial = terrainMaterial;
        _siteContextBuilder = siteContextBuilder;

        _mergedTerrain = new MergedTerrainMeshItem(this);
        Children = GetOrCreateChildCollection();
        Children.Add(_mergedTerrain);
        // Adds the segment children at construction when the layer already has editing enabled.
        UpdateChildItems();
    }

    /// <summary>
    /// elevationTriangleIndex is the offset of a triangle's first entry in TriangleIndices, not a
    /// triangle count. When it is null, the triangle under the centroid of the mesh points is used.
    /// Each point's normal blends the three vertex normals by barycentric area weights. A point on
    /// vertex 0 gets weights (A,0,0) and so vertex 0's normal; the midpoint of edge 1–2 gets
    /// (0,A/2,A/2) and so the normalised average of vertices 1 and 2.
    /// </summary>
    public ImmutableArray<vec3> GenerateTerrainNormals(SiteContextMesh mesh, int? elevationTriangleIndex = null, bool invert = false)
    {
        if (elevationTriangleIndex is null)
        {
            var center = mesh.Points.Aggregate((a, b) => a + b) / mesh.Points.Length;
            elevationTriangleIndex = ElevationInterpolator.GetTriangleIndexFromPoint(_elevationData, center.xy);
        }

        var elevationTriangleVertices = Enumerable.Range(elevationTriangleIndex.Value, 3)
            .Select(i => _elevationData.TriangleIndices[i])
            .Select(i =>
            {
                return (ToCoordinate(_elevationData.Points[i]), _elevationTrianglesSmoothNormals.Value[i]);
            }).ToArray();
        List<vec3> smoothNormals = new(mesh.Points.Length);
        double elevationTriangleArea = Triangle.Area(elevationTriangleVertices[0].Item1, elevationTriangleVertices[1].Item1, elevationTriangleVertices[2].Item1);
        foreach (var p in mesh.Points.Select(ToCoordinate))
        {
            double[] ws =
            [
                Triangle.Area(p, elevationTriangleVertices[1].Item1, elevationTriangleVertices[2].Item1),
                Triangle.Area(p, elevationTriangleVertices[2].Item1, elevationTriangleVertices[0].Item1),
                Triangle.Area(p, elevationTriangleVertices[0].Item1, elevationTriangleVertices[1].Item1),
            ];
            // Dividing by the full triangle area scales every term alike; only the ratios matter
            // once the sum is normalised.
            var smoothNormal = (vec3)NormalisedAverage(ws.Zip(elevationTriangleVertices, (area, en) => en.Item2 * (area / elevationTriangleArea)));
            // invert flips the normal for meshes seen from below (hidden ground material).
            smoothNormals.Add(invert ? -smoothNormal : smoothNormal);
        }

        return [.. smoothNormals];
    }

    /// <summary>
    /// CoordinateZ keeps the height, which a plain 2D coordinate would drop.
    /// </summary>
    private static Coordinate ToCoordinate(dvec3 vec) => new CoordinateZ(vec.x, vec.y, vec.z);

    /// <summary>
    /// Needs at least one vector, because Aggregate without a seed throws on an empty sequence.
    /// </summary>
    private static dvec3 NormalisedAverage(IEnumerable<dvec3> normals) => normals.Aggregate((a, b) => a + b).Normalized;

    private static ImmutableArray<vec3> ToVec3Array(IEnumerable<dvec3> vectors) => [.. vectors.Select(v => (vec3)v)];

    public void UpdateTerrain()
    {
        // The default is a delta rebuild; only the internal overload can request a full one.
        UpdateTerrain(false);
    }

    internal void UpdateTerrain(bool fullRebuild)
    {
        // Only visible streets are passed to the builder, so hidden streets do not shape the
        // terrain.
        var streetKeys = _layer.Items.OfType<StreetItem>().Where(street => street.IsVisible)
            .Select(street => street.MetadataKey).ToArray();
        SiteContextTerrainSegment[] terrainSegments;

        terrainSegments = fullRebuild
            ? _siteContextBuilder.Value.BuildEvelationMeshFull(streetKeys)
            : _siteContextBuilder.Value.BuildElevationMeshDelta(streetKeys);

        if (terrainSegments.Length == 0)
        {
            // An empty result leaves the segments, the stale flag and the layer untouched.
            return;
        }

        foreach (var terrainSegment in terrainSegments)
        {
            // Finds the existing entry with the same ElevationTriangleIndex; the new segment
            // replaces it in place, and the list's order and length do not change.
            int index = _terrainSegments.BinarySearch(terrainSegment, TerrainSegmentIndexComparer.Instance);
            _terrainSegments[index] = terrainSegment;
        }

        //Ensure the persistent TerrainItem elements are informed that a rebuild occured
        using (_terrainUpdateLock.EnterScope())
        using (var batchUpdate = Scene.BeginBatchUpdate())
        {
            foreach (var terrainSegmentItem in Children.OfType<TerrainSegmentItem>())
            {
                // Each item re-reads its segment, so only items whose segment object changed get a
                // different key.
                terrainSegmentItem.UpdateModelKey();
            }
        }

        _mergedTerrainStale = true;
        // The layer is notified after the segments and the stale flag are in place.
        _layer.OnTerrainEdited();
    }
    /// <summary>
    /// Uses the elevation visibility check directly instead of IsVisible, because IsVisible is
    /// always false while the tool is active. The merged mesh and the segment items re-evaluate
    /// visibility first. A new placeholder is added on activation, and the existing one is removed
    /// when the tool is turned off.
    /// </summary>
    internal void OnIsTransformationToolActiveChanged(bool isTransformationToolActive)
    {
        _mergedTerrain.OnIsEditingEnabledChanged();
        foreach (var terrainSegmentItem in Children.OfType<TerrainSegmentItem>())
        {
            terrainSegmentItem.OnIsTransformationToolActiveChanged();
        }

        if (isTransformationToolActive && !SiteContextVisibilityEvaluator.IsHidden(SiteContextElevationMetaData.Default, _layer.Visibility))
        {
            _terrainPlaceholder = new TerrainPlaceholderItem(this);
            Children.Add(_terrainPlaceholder);
        }
        else if (_terrainPlaceholder != null)
        {
            Children.Remove(_terrainPlaceholder);
            _terrainPlaceholder = null;
        }
    }
    /// <summary>
    /// A null selection collection counts as not selected.
    /// </summary>
    private bool IsSelected => _layer.SelectedItems?.Contains(this) == true;

    private bool IsHovered => _layer.HoveredItems?.Contains(this) == true;

    internal void UpdateTerrainEffect()
    {
        using var lockScope = _terrainUpdateLock.EnterScope();
        // Only segment items show hover and selection effects; the merged mesh has none.
        foreach (var terrainSegmentItem in Children.OfType<TerrainSegmentItem>())
        {
            terrainSegmentItem.OnEffectChanged();
        }
    }

    /// <summary>
    /// Returns a copy, so callers are not affected by later in-place replacements.
    /// </summary>
    internal IEnumerable<SiteContextTerrainSegment> GetSegments() => [.. _terrainSegments];

    private class TerrainSegmentIndexComparer : IComparer<SiteContextTerrainSegment>
    {
        /// <summary>
        /// <see cref="TerrainSegmentIndexComparer"/> singleton instance.
        /// </summary>
        public static TerrainSegmentIndexComparer Instance { get; } = new();

        /// <inheritdoc />
        public int Compare(SiteContextTerrainSegment? x, SiteContextTerrainSegment? y)
        {
            // Compares only ElevationTriangleIndex; a null segment is ranked as -1.
            return Comparer<int>.Default.Compare(x?.ElevationTriangleIndex ?? -1, y?.ElevationTriangleIndex ?? -1);
        }
    }

    private class MergedTerrainMeshItem : VisualSceneItem, IPaperModelItem
    {
        /// <summary>
        /// Record equality means a change to Version or PaperModel gives a new key and so a
        /// regenerated model.
        /// </summary>
        protected record MergedTerrainMeshKey(TerrainItem Owner, int Version, bool PaperModel);

        private TerrainItem _owner;
        private MergedTerrainMeshKey _modelKey;

        public override string Name => "Site Context Merged Terrain";

        /// <summary>
        /// Shown only when the owner is visible, editing is off and the transformation tool is
        /// inactive.
        /// </summary>
        public override bool IsVisible => _owner?.IsVisible == true && _owner._layer?.IsEditingEnabled == false && !_owner._layer.IsTransformationToolActive;

        protected override object ModelKey => _modelKey;

        public MergedTerrainMeshItem(TerrainItem owner) : base(owner.Scene)
        {
            _owner = owner;
            _modelKey = new MergedTerrainMeshKey(_owner, 0, IsPaperModelEnabled);
        }

        public bool IsPaperModelEnabled => _owner._layer.Scene.PaperModelMode == PaperModelMode.AllExceptOverrides;

        protected override Task<Model> GenerateModelAsync(object modelKey, CancellationToken cancellationToken = default) => Task.FromResult((Model)GenerateRenderModel((MergedTerrainMeshKey)modelKey));

        /// <summary>
        /// Reads the owner's current segments when the model is built, not when the key was made.
        /// Only meshes with ground material are included, one submesh each, with the same material
        /// on both faces. The physics mesh is the raw elevation triangulation rather than the
        /// segment meshes.
        /// </summary>
        private static RenderModel GenerateRenderModel(MergedTerrainMeshKey key)
        {
            return new RenderModel
            {
                FamilyClass = FamilyClass.Template,
                Meshes =
                [
                    new RenderMesh
                    {
                        Submeshes = [.. key.Owner._terrainSegments.SelectMany(seg =>
                            seg.Meshes.Where(m => m.Material is SiteContextGroundMaterial)
                                .Select(m => (m, seg.ElevationTriangleIndex)))
                            .Select(tuple => new RenderSubmesh
                            {
                                Indices = [.. tuple.m.TriangleIndices],
                                Vertices = ToVec3Array(tuple.m.Points),
                                Normals = key.Owner.GenerateTerrainNormals(tuple.m, tuple.ElevationTriangleIndex),
                                Material = key.Owner.GetRenderGroundMaterial(key.PaperModel),
                                BackMaterial = key.Owner.GetRenderGroundMaterial(key.PaperModel)
                            })]
                    }
                ],
                PhysModelType = PhysModelType.Dynamic,
                PhysicsMesh = new PhysicsMesh
                {
                    Indices = [.. key.Owner._elevationData.TriangleIndices],
                    Vertices = ToVec3Array(key.Owner._elevationData.Points)
                }
            };
        }

        public void OnIsEditingEnabledChanged()
        {
            // Editing was turned on or off so the merged terrain will change
            if (_owner._mergedTerrainStale)
            {
                // The version bump changes the key only when UpdateTerrain has marked the merged
                // terrain stale; otherwise the cached model is kept.
                _modelKey = _modelKey with { Version = _modelKey.Version + 1 };
                OnPropertyChanged(nameof(ModelKey));
                _owner._mergedTerrainStale = false;
            }
            // Raised every time, since a change to editing or to the tool always affects this
            // item's visibility.
            OnPropertyChanged(nameof(IsVisible));
        }

        public void OnPaperModelGlobalStateChanged(PaperModelMode mode)
        {
            // The mode argument is ignored; the key is compared with the scene's current paper
            // model mode.
            if (_modelKey.PaperModel == IsPaperModelEnabled) return;
            _modelKey = _modelKey with { PaperModel = IsPaperModelEnabled };
            OnPropertyChanged(nameof(ModelKey));
        }
    }

    private class TerrainSegmentItem : VisualSceneItem, IPaperModelItem
    {
        private readonly TerrainItem _owner;
        private TerrainModelKey _modelKey;
        public override string Name { get; }
        public int SegmentIndex { get; }

        /// <summary>
        /// Holds the segment object itself, so replacing the segment in the list and calling
        /// UpdateModelKey yields a new key.
        /// </summary>
        private record TerrainModelKey(TerrainItem Owner, SiteContextTerrainSegment Segment, bool PaperModel);

        protected override object ModelKey => _modelKey;

        /// <summary>
        /// Does not check editing; UpdateChildItems adds or removes these items to match editing.
        /// </summary>
        public override bool IsVisible => _owner?.IsVisible == true && _owner._layer?.IsTransformationToolActive == false;

        public bool IsPaperModelEnabled => _owner._layer.Scene.PaperModelMode == PaperModelMode.AllExceptOverrides;

        public TerrainSegmentItem(TerrainItem owner, int segmentIndex) : base(owner.Scene)
        {
            _owner = owner;
            SegmentIndex = segmentIndex;
            // Shown one-based, so index 0 is "Terrain segment 1".
            Name = $"Terrain segment {segmentIndex + 1}";
            UpdateModelKey();
        }

        [MemberNotNull(nameof(_modelKey))]
        public void UpdateModelKey()
        {
            // Reads the segment currently stored at SegmentIndex and the current paper model mode.
            SetProperty(ref _modelKey, new(_owner, _owner._terrainSegments[SegmentIndex], IsPaperModelEnabled), nameof(ModelKey));
        }

        protected override Task<Model> GenerateModelAsync(object modelKey, CancellationToken cancellationToken = default) => Task.FromResult((Model)BuildRenderMesh((TerrainModelKey)modelKey));

        private static RenderModel BuildRenderMesh(TerrainModelKey key) => new RenderModel
        {
            FamilyClass = FamilyClass.Template,
            Meshes =
            [
                new RenderMesh
                {
                    // Includes every mesh of the segment. Hidden-ground meshes get inverted
                    // normals and no back material, so only one side of them is drawn.
                    Submeshes = [.. key.Segment.Meshes.Select(m => new RenderSubmesh
                    {
                        Indices = [.. m.TriangleIndices],
                        Vertices = ToVec3Array(m.Points),
                        Normals = key.Owner.GenerateTerrainNormals(m, key.Segment.ElevationTriangleIndex, m.Material is SiteContextHiddenGroundMaterial),
                        Material = key.Owner.GetRenderGroundMaterial(key.PaperModel),
                        BackMaterial = m.Material is SiteContextHiddenGroundMaterial ? null : key.Owner.GetRenderGroundMaterial(key.PaperModel)
                    })]
                }
            ]
        };

        /// <summary>
        /// Hovered and selected gives HoverSelectedEffect, hovered alone gives HoverEffect,
        /// selected alone gives SelectedEffect, and neither gives no effect.
        /// </summary>
        public override IVisualEffect? Effect => _owner.IsHovered switch
        {
            true when _owner.IsSelected => _owner._layer.Theme.HoverSelectedEffect,
            true => _owner._layer.Theme.HoverEffect,
            _ when _owner.IsSelected => _owner._layer.Theme.SelectedEffect,
            _ => null
        };

        public void OnPaperModelGlobalStateChanged(PaperModelMode mode)
        {
            // Replaces the key only when the scene's paper model mode no longer matches it.
            if (_modelKey.PaperModel == IsPaperModelEnabled) return;
            _modelKey = _modelKey with { PaperModel = IsPaperModelEnabled };
            OnPropertyChanged(nameof(ModelKey));
        }
        public void OnEffectChanged() => OnPropertyChanged(nameof(Effect));
        public void OnVisibilityChanged() => OnPropertyChanged(nameof(IsVisible));
        internal void OnIsTransformationToolActiveChanged() => OnPropertyChanged(nameof(IsVisible));
    }

    private partial class TerrainPlaceholderItem : SiteContextPlaceholderItem
    {
        protected record PlaceholderTerrainMeshKey(TerrainItem Owner, int Version);

        private TerrainItem _owner;

        public TerrainPlaceholderItem(TerrainItem owner)
            : base(owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// Each read makes a new record equal in value to the last, so this item's model never
        /// changes; a fresh placeholder is created each time the tool is activated.
        /// </summary>
        protected override object ModelKey => new PlaceholderTerrainMeshKey(_owner, 1);
        public override string Name => "Terrain placeholder";
        public override bool IsInteractive => true;

        protected override Task<Model> GenerateModelAsync(object modelKey, CancellationToken cancellationToken = default) => Task.FromResult((Model)GeneratePlaceholderTerrain((PlaceholderTerrainMeshKey)modelKey));

        public override PlaceholderInstanceMaterial PlaceholderInstanceMaterial
        {
            get
            {
                // Takes the default placeholder material and sets its diffuse to the ground
                // material's RGB, fully opaque.
                var instanceMaterial = PlaceholderInstanceMaterial.Default;
                instanceMaterial.Diffuse = new vec4(_owner.GroundMaterial.MaterialData.diffuseColorR, _owner.GroundMaterial.MaterialData.diffuseColorG,
                    _owner.GroundMaterial.MaterialData.diffuseColorB, 1f);
                return instanceMaterial;
            }
        }

        /// <summary>
        /// Selects the same ground-material meshes as the merged mesh, with normals but no
        /// materials.
        /// </summary>
        private static PlaceholderModel GeneratePlaceholderTerrain(PlaceholderTerrainMeshKey key)
        {
            return new PlaceholderModel
            {
                Meshes = [.. key.Owner._terrainSegments.SelectMany(seg =>
                    seg.Meshes.Where(m => m.Material is SiteContextGroundMaterial)
                      .Select(m => (m, seg.ElevationTriangleIndex)))
                    .Select(tuple => new PlaceholderMesh
                    {
                        Indices = [.. tuple.m.TriangleIndices],
                        Vertices = ToVec3Array(tuple.m.Points),
                        Normals = key.Owner.GenerateTerrainNormals(tuple.m, tuple.ElevationTriangleIndex),
                    })]
            };
        }
    }
}
