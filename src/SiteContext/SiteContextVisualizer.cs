/*
 * Mirrors site-context geometry such as buildings, streets and terrain into the renderer and keeps
 * a record of what has been sent. Incoming 3D data is grouped by its metadata and converted into
 * model data. Materials with the same type and colour are merged, and terrain and streets get
 * normals interpolated from smoothed elevation normals. Each group then moves through the Unsent,
 * Hidden and Visible states as it is created, shown, hidden or dropped, with most world changes
 * taken under RendererLocks.WorldUpdateLock. Visible geometry can be swapped for coloured
 * placeholder models and back, terrain triangles can be replaced one by one, and terrain is split
 * per triangle in interactive mode and merged outside it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Eltador.Renderer;
using Eltador.RendererApi;
using Eltador.RendererApi.DataModel;
using static Eltador.RendererApi.EltadorAPI;
using Eltador.SiteContext;
using Eltador.SiteContext.DataTypes;
using Eltador.SiteContext.Elevation;
using BoundingBox = Eltador.RendererApi.BoundingBox;
using Eltador.ViewModels.Renderer;
using Eltador.WorldTransfer;
using ExportId = Eltador.Cad.ExportedWorld.ExportId;
using Material = Eltador.SiteContext.DataTypes.SiteContextMaterial;
using ModelData = Eltador.RendererApi.DataModel.ModelData;
using Vertex = Eltador.RendererApi.DataModel.IndexCollector;
using Eltador.ExtensionMethods;
using GlmSharp;
using NetTopologySuite.Geometries;

namespace Eltador.ViewModels.SiteContext
{
    public sealed class SiteContextVisualizer : ISiteContextVisualizer
    {
        /// <summary>
        /// Per-metadata record holding the metadata key, which of the three states its renderer
        /// items are in, and the items themselves: one per 3D data entry, or a single merged
        /// terrain item.
        /// </summary>
        private sealed class MetadataVisualization
        {
            public SiteContextMetaData Data { get; init; }

            public ItemState State { get; set; }

            public IReadOnlyCollection<SiteContextRendererItem> Items { get; set; }
        }
        
        /// <summary>
        /// Unsent means no renderer model has been created yet. Hidden means the models exist but
        /// their instances were removed. Visible means models and instances are in the world and in
        /// entity group EntityGroupId. As the first member, Unsent is the default for a new
        /// MetadataVisualization.
        /// </summary>
        private enum ItemState
        {
            Unsent,
            Hidden,
            Visible
        }

        /// <summary>
        /// Pairs converted ModelData with its own SentModel. The model id is filled in by
        /// CreateModelInRenderer, so it only means something after that call.
        /// </summary>
        private sealed class SiteContextRendererItem : SentModelInstance
        {
            public ModelData ModelData { get; }

            public SiteContextRendererItem(ModelData modelData)
            {
                ModelData = modelData;
                Model = new SentModel();
                // Every item has its own model, so a fixed instance id of 1 is enough to tell
                // instances apart by the (model id, instance id) pair.
                InstanceId = 1;
            }
        }
        
        /// <summary>
        /// Entity group that holds the site-context geometry instances; the mouse callback and the
        /// intersection query both target it.
        /// </summary>
        public const int EntityGroupId = 2;
        /// <summary>
        /// Entity group for the placeholder instances built by
        /// InternalReplaceSiteContextWithPlaceholder.
        /// </summary>
        public const int PlaceHolderEntityGroupId = 3;
        /// <summary>
        /// Group id passed to GetEntityGroupBoundingBox by GetAlignmentTransformationAsync and
        /// GetBoundingBoxAsync.
        /// </summary>
        public const int UngroupedEntitiesId = -1;

        /// <summary>
        /// Treats two materials as the same when they share a runtime type and map to the same
        /// fixed colour, so SendSiteContext sends one renderer material per (type, colour) pair.
        /// For example, two SiteContextWallMaterial objects compare equal, while a wall and a
        /// landmark material share a colour but differ in type and stay separate. Hashing only the
        /// colour stays consistent, since equal materials always share a colour.
        /// </summary>
        private sealed class MaterialColorComparer : IEqualityComparer<SiteContextMaterial>
        {
            private static readonly SkiaSharp.SKColor DefaultWallColor = SkiaSharp.SKColor.Parse("#8b8b8b");
            private static readonly SkiaSharp.SKColor StreetColor = SkiaSharp.SKColor.Parse("#303030");
            private static readonly SkiaSharp.SKColor GroundColor = SkiaSharp.SKColor.Parse("#606060");
            
            public static MaterialColorComparer Instance { get; } = new();
            
            public bool Equals(SiteContextMaterial x, SiteContextMaterial y)
            {
                return x.GetType() == y.GetType() && ColorOf(x) == ColorOf(y);
            }

            public int GetHashCode(SiteContextMaterial material)
            {
                return ColorOf(material).GetHashCode();
            }

            /// <summary>
            /// Maps each known material kind to one of three colours and throws ArgumentException
            /// for any other type, roof materials included. For that reason roofs are filtered out,
            /// or swapped for wall materials, before any lookup.
            /// </summary>
            public static SkiaSharp.SKColor ColorOf(SiteContextMaterial material)
            {
                return material switch
                {
                    SiteContextWallMaterial or SiteContextLandmarkMaterial => DefaultWallColor,
                    SiteContextStreetMaterial => StreetColor,
                    SiteContextGroundMaterial or SiteContextHiddenGroundMaterial => GroundColor,
                    _ => throw new ArgumentException("Material type not recognised.", nameof(material))
                };
            }
        }
        
        /// <summary>
        /// Raised from OnSiteContextItemMouseOver for interactions on known site-context instances
        /// while site context mode is enabled.
        /// </summary>
        public event EventHandler<SiteContextMouseInteractionEventArgs> RendererMouseEvent;

        /// <summary>
        /// Renderer material id to RGBA colour, written in SendSiteContext and read when tinting
        /// placeholders.
        /// </summary>
        private readonly Dictionary<int, vec4> _materialColors = new();

        public bool IsAnySiteContextElementVisible => VisibleItems.Any();
        /// <summary>
        /// One entry per metadata key of the sent data. Its State drives VisibleItems and
        /// HiddenItems, which are re-evaluated on every access.
        /// </summary>
        private readonly Dictionary<SiteContextMetaData, MetadataVisualization> _allItems = new();
        private IEnumerable<MetadataVisualization> VisibleItems => _allItems.Values.Where(s => s.State == ItemState.Visible);
        private IEnumerable<MetadataVisualization> HiddenItems => _allItems.Values.Where(s => s.State == ItemState.Hidden);

        private readonly IEltadorInstance _instance;
        private readonly EltadorViewIdManager _eltadorViewIdManager;
        private readonly IEltadorMaterialCollection _materialCollection;
        private readonly SiteContextModeState _siteContextModeState;
        private readonly ILogger _logger;
        /// <summary>
        /// Maps each created instance back to its metadata for mouse events and overlap queries. It
        /// is filled by CreateInstanceInRenderer and pruned when models are removed.
        /// </summary>
        private readonly Dictionary<RendererInstanceId, SiteContextMetaData> _instanceIDs = new();
        /// <summary>
        /// Terrain renderer items keyed by elevation triangle index. It is concurrent because
        /// ToRendererItem writes to it from the parallel query in SendSiteContext, and it supplies
        /// the per-triangle items used when terrain is not merged.
        /// </summary>
        private readonly ConcurrentDictionary<int, SiteContextRendererItem> _elevationTriangleItems = new();
        /// <summary>
        /// Parameters of every placeholder instance currently built, keyed by placeholder model and
        /// instance id, so transformations can be applied again later.
        /// </summary>
        private readonly Dictionary<RendererInstanceId, PlaceholderInstanceParams> _placeholderInstanceParams = new();
        /// <summary>
        /// Distinct materials of the current data, keyed with MaterialColorComparer, so any
        /// material of the same type and colour finds the same ExportId.
        /// </summary>
        private Dictionary<Material, ExportId> _materials = new();
        private readonly IdManager _placeholderInstanceIdManager = new();
        /// <summary>
        /// Registration handle from SetOnEntityInteractionCallback, disposed when the renderer
        /// stops.
        /// </summary>
        private IDisposable _geometryInteractionContext;

        /// <summary>
        /// Placement applied to every geometry instance and, after conversion, to placeholders. It
        /// is replaced on each send and, optionally, when leaving placeholder mode.
        /// </summary>
        public mat4 SiteContextTransformation { get; private set; } = mat4.Identity;

        /// <summary>
        /// True between a successful ReplaceSiteContextWithPlaceholder and the next restore; it
        /// guards both directions against being run twice.
        /// </summary>
        private bool _isPlaceholderVisible;
        /// <summary>
        /// Renderer ids of the ground and hidden-ground materials, if the data has them. The ground
        /// id is given to street index collectors, and the hidden-ground id is left out when
        /// terrain or placeholders are merged.
        /// </summary>
        private int? _groundMaterialId;
        private int? _hiddenGroundMaterialId;
        /// <summary>
        /// Elevation mesh of the last send. Its TriangleIndices are read three at a time, and each
        /// of the three indexes into Points.
        /// </summary>
        private ElevationData _elevationData;
        /// <summary>
        /// Smoothed normals keyed by elevation point index; they are only built when the data holds
        /// terrain segments.
        /// </summary>
        private IReadOnlyDictionary<int, dvec3> _elevationTrianglesSmoothNormals;

        /// <summary>
        /// The columns UnitX, -UnitZ and UnitY send x to x, y to -z and z to y, so the point (0, 0,
        /// 1) becomes (0, 1, 0) and Z-up coordinates become Y-up ones.
        /// </summary>
        public static readonly mat4 WorldTransformation = new(new mat3(vec3.UnitX, -vec3.UnitZ, vec3.UnitY));

        /// <summary>
        /// Stores the dependencies and registers start and stop handlers on the renderer instance,
        /// so groups and callbacks are set up again on each start.
        /// </summary>
        public SiteContextVisualizer(IEltadorInstance instance,  EltadorViewIdManager eltadorViewIdManager, IEltadorMaterialCollection materialCollection, SiteContextModeState siteContextModeState, ILogger logger)
        {
            _instance = instance;
            _eltadorViewIdManager = eltadorViewIdManager;
            _materialCollection = materialCollection;
            _siteContextModeState = siteContextModeState;
            _logger = logger;

            _instance.AddStartedWeakEventHandler(OnEltadorStarted, this);
            _instance.AddStoppedWeakEventHandler(OnEltadorStopped, this);
        }

        /// <summary>
        /// Runs on each renderer start: it creates both entity groups and registers the mouse
        /// callback for geometry models in EntityGroupId. If either API is missing, nothing is set
        /// up and no callback handle is stored.
        /// </summary>
        private void OnEltadorStarted(object sender, EventArgs e)
        {
            using IEltadorApiScope apiScope = _instance.BeginApiScope();

            if (!apiScope.TryGetEntityGroupApi(out var entityGroupApi) ||
                !apiScope.TryGetInteractionApi(out var interactionApi)) return;

            entityGroupApi.CreateEntityGroup(EntityGroupId);
            entityGroupApi.CreateEntityGroup(PlaceHolderEntityGroupId);

            interactionApi.SetOnEntityInteractionCallback(
                SceneEntityType.GeometryModel,
                EntityGroupId,
                uint.MaxValue,
                OnSiteContextItemMouseOver,
                out _geometryInteractionContext);
        }

        /// <summary>
        /// Forgets local bookkeeping and drops the interaction callback without any renderer calls.
        /// State not cleared here, such as terrain items, material colours and elevation data, is
        /// kept.
        /// </summary>
        private void OnEltadorStopped(object sender, EventArgs e)
        {
            _allItems.Clear();
            _instanceIDs.Clear();
            _materials.Clear();
            _placeholderInstanceParams.Clear();
            _geometryInteractionContext?.Dispose();
            _isPlaceholderVisible = false;
        }

        private void OnSiteContextItemMouseOver(SceneEntityType entityType, uint modelId, uint instanceId, EntityInteractionEventKind action, ref EntityMouseInteractionParams interactionParams)
        {
            // Events are ignored entirely unless site context mode is on.
            bool siteContextModeIsNotActive = !_siteContextModeState.IsEnabled;
            if (siteContextModeIsNotActive) return;

            // Only instances this class created are reported; anything else hit in the group is
            // dropped.
            RendererInstanceId rendererId = new RendererInstanceId(modelId, instanceId, entityType);
            bool siteContextItemExists = _instanceIDs.TryGetValue(rendererId, out SiteContextMetaData data);
            if (!siteContextItemExists) return;

            // Interaction parameters are forwarded only for clicks; other actions get default
            // values.
            EntityMouseInteractionParams params_ = action == EntityInteractionEventKind.MouseClick
                ? interactionParams
                : default;

            RendererMouseEvent?.Invoke(this, new SiteContextMouseInteractionEventArgs(data, rendererId, action, params_));
        }

        /// <summary>
        /// Replaces the whole site context in one world update, so the removal and the new geometry
        /// appear together. Removal has to run first, because SendSiteContext overwrites
        /// _materials, which RemoveExistingSiteContext needs in order to remove the old materials.
        /// </summary>
        public void SendSiteContextWithWorldUpdate(SiteContextTransferArgs transferArgs)
        {
            using IEltadorApiScope apiScope = _instance.BeginApiScope();

            if (!apiScope.TryGetWorldApi(out var worldApi) || !apiScope.TryGetEntityGroupApi(out var entityGroupApi)) return;
            lock (RendererLocks.WorldUpdateLock)
            {
                worldApi.BeginUpdateWorld();

                RemoveExistingSiteContext(worldApi, entityGroupApi);
                SendSiteContext(transferArgs, worldApi, entityGroupApi);

                worldApi.UpdateWorld(null);
                worldApi.EndUpdateWorld();
            }
        }

        /// <summary>
        /// Sends data without removing earlier content and without BeginUpdateWorld or UpdateWorld
        /// calls of its own.
        /// </summary>
        public void SendSiteContext(SiteContextTransferArgs transferArgs)
        {
            lock (RendererLocks.WorldUpdateLock)
            {
                using IEltadorApiScope apiScope = _instance.BeginApiScope();

                if (apiScope.TryGetWorldApi(out var worldApi) && apiScope.TryGetEntityGroupApi(out var entityGroupApi))
                {
                    SendSiteContext(transferArgs, worldApi, entityGroupApi);
                }
            }
        }

        /// <summary>
        /// Does the work for both public sends. It registers materials, stores the transformation
        /// and elevation data, converts every 3D data entry, and creates models and instances for
        /// groups not listed as hidden. Hidden groups stay Unsent and are only built in the
        /// renderer when ShowItems asks for them. Roof materials get no renderer material, because
        /// CreateModelData swaps them for the wall material of the same model part.
        /// </summary>
        private void SendSiteContext(SiteContextTransferArgs transferArgs, IEltadorWorldApi worldApi,
            IEltadorEntityGroupApi entityGroupApi)
        {
            // Generate distinct materials: those with the same colour are merged into one.
            _materials = transferArgs.Data.AsParallel().SelectMany(d =>
                    d.Meshes.Select(m => m.Material).Where(m => m is not SiteContextRoofMaterial))
                .Distinct(MaterialColorComparer.Instance)
                .ToDictionary(m => m, m => new ExportId(m), MaterialColorComparer.Instance);


            // Reset so that a send without ground leaves streets with -1 in CreateModelData rather
            // than a stale id.
            _groundMaterialId = default;

            foreach ((Material material, ExportId exportId) in _materials)
            {
                // Add the material to the model
                SkiaSharp.SKColor color = MaterialColorComparer.ColorOf(material);
                // Colour and opacity come from the comparer's fixed colour, and every material
                // gets roughness 1.
                MaterialParameter materialParameter = MaterialParameter.Default;
                (materialParameter.opacity, materialParameter.diffuseColorR, materialParameter.diffuseColorG, materialParameter.diffuseColorB) = color.ToNormalisedValues();
                materialParameter.roughness = 1;

                // The id comes from the shared collection through the ExportId, and the same id
                // keys _materialColors for placeholder tinting.
                int id = _materialCollection.GetId(exportId);
                _materialColors[id] = new vec4(materialParameter.diffuseColorR, materialParameter.diffuseColorG, materialParameter.diffuseColorB, materialParameter.opacity);

                worldApi.AddMaterial(id, ref materialParameter, ref TextureParams.Default);

                if (material is SiteContextGroundMaterial)
                {
                    _groundMaterialId = id;
                }

                if (material is SiteContextHiddenGroundMaterial)
                {
                    _hiddenGroundMaterialId = id;
                }
            }

            SiteContextTransformation = transferArgs.Transformation;
            _elevationData = transferArgs.ElevationData;
            // CreateModelData needs these normals for terrain segments, and for streets over
            // elevation, so they must exist before the grouping loop below.
            _elevationTrianglesSmoothNormals = transferArgs.Data.OfType<SiteContextTerrainSegment>().Any()
                ? GenerateElevationNormals(_elevationData)
                : default;
            // Groups by metadata, so several 3D entries with the same metadata form one
            // visualization, and an existing record for the same key is overwritten.
            foreach (IGrouping<SiteContextMetaData, SiteContext3dData> group in transferArgs.Data.GroupBy(d => d.MetaData))
            {
                _allItems[group.Key] = new MetadataVisualization
                {
                    Data = group.Key,
                    Items = group.AsParallel().Select(ToRendererItem).ToArray()
                };

                // Groups listed as hidden keep the default Unsent state; all others are built and
                // become Visible.
                if (transferArgs.HiddenData.Contains(group.Key)) continue;
                CreateModelAndInstance(group.Key, worldApi, entityGroupApi);
            }
        }

        // Create renderer data for each mesh within the site context data and add it all to one item.
        private SiteContextRendererItem ToRendererItem(SiteContext3dData data)
        {
            // Folds every mesh of the entry into one ModelData, so each 3D data entry becomes a
            // single renderer model.
            SiteContextRendererItem result = new SiteContextRendererItem(data.Meshes.Aggregate(new ModelData(), (ModelData model, SiteContextMesh mesh) =>
            {
                model.Add(CreateModelData(mesh, data));
                model.FamilyClass = FamilyClass.Other;
                return model;
            }));

            // Terrain items are also indexed by triangle so that UpdateTerrain and unmerged
            // terrain can find them; a later segment with the same index replaces the entry.
            if (data is SiteContextTerrainSegment segment)
                _elevationTriangleItems[segment.ElevationTriangleIndex] = result;
            return result;
        }

        // Convert the site context geometry format into the Engine's format.
        private ModelData CreateModelData(SiteContextMesh mesh, SiteContext3dData data)
        {
            var model = new ModelData { FamilyClass = FamilyClass.Other };

            // A roof takes the wall material found among meshes with the same ModelPart. Single()
            // throws if there is no wall colour there, or more than one distinct wall colour.
            SiteContextMaterial material = mesh.Material;

            // Roof materials are set to match the walls
            if (material is SiteContextRoofMaterial)
                material = data.Meshes.Where(f => f.ModelPart == mesh.ModelPart).Select(m => m.Material)
                    .OfType<SiteContextWallMaterial>()
                    .Distinct(MaterialColorComparer.Instance)
                    .Single();

            // The lookup works for any material equal under MaterialColorComparer, not only the
            // exact instance stored.
            var materialId = _materialCollection.GetId(_materials[material]);
            // Second collector argument: streets get the ground material id, or -1 if there is no
            // ground; ground gets its own id; everything else gets -1.
            int groundMaterialId = material switch
            {
                SiteContextStreetMaterial => _groundMaterialId ?? -1,
                SiteContextGroundMaterial => materialId,
                _ => -1,
            };

            var collector = new Vertex(materialId, groundMaterialId);
            // Vertices are expanded per triangle corner, so the indices are simply 0 to n-1.
            // TriangleIndices of length 6 give 6 vertices and indices 0 to 5, even when points
            // repeat.
            var triangles = mesh.TriangleIndices.Select(i => (vec3)mesh.Points[i]).ToArray();

            model.Vertices.AddRange(triangles);
            collector.Indices.AddRange(Enumerable.Range(0, triangles.Length));

            int? elevationTriangleIndex = default;
            // Normals are only produced when elevation data is present; otherwise the model
            // carries only vertices and indices.
            if (_elevationData is { IsEmpty: false })
            {
                if (data.MetaData is SiteContextStreetMetaData)
                {
                    // A street uses the elevation triangle under the mean of its points, looked up
                    // from that mean's x and y.
                    dvec3 centrePoint = mesh.Points.Aggregate((a, b) => a + b) / mesh.Points.Length;

                    elevationTriangleIndex = ElevationInterpolator.GetTriangleIndexFromPoint(_elevationData, centrePoint.xy);
                }
                else if (data is SiteContextTerrainSegment terrainSegment)
                {
                    // Terrain segments already know their triangle, as an offset into
                    // TriangleIndices.
                    elevationTriangleIndex = terrainSegment.ElevationTriangleIndex;
                }
                
                if (elevationTriangleIndex is not null)
                {
                    // Reads the three point indices starting at the offset and pairs each point
                    // with its smoothed normal.
                    var terrainVertices = Enumerable.Range(elevationTriangleIndex.Value, 3)
                        .Select(i => _elevationData.TriangleIndices[i])
                        .Select(i => (ToCoordinate(_elevationData.Points[i]), _elevationTrianglesSmoothNormals[i])).ToArray();

                    var normals = new List<vec3>(mesh.Points.Length);
                    // Barycentric weighting: a point's weight for each corner is the area of the
                    // sub-triangle opposite that corner divided by the whole area. A point on
                    // corner 0 gets weights 1, 0 and 0 and takes that corner's normal, while the
                    // centroid gets a third of each.
                    double elevationTriangleArea = Triangle.Area(terrainVertices[0].Item1, terrainVertices[1].Item1, terrainVertices[2].Item1);
                    foreach (Coordinate point in mesh.Points.Select(ToCoordinate))
                    {
                        IEnumerable<dvec3> terrainNormals = new[]
                            {
                                Triangle.Area(point, terrainVertices[1].Item1, terrainVertices[2].Item1),
                                Triangle.Area(point, terrainVertices[2].Item1, terrainVertices[0].Item1),
                                Triangle.Area(point, terrainVertices[0].Item1, terrainVertices[1].Item1),
                            }.Zip(terrainVertices,
                                (area, en) => en.Item2 * (area / elevationTriangleArea));
                            
                        // The weighted corner normals are summed and normalised, giving one normal
                        // per mesh point.
                        normals.Add((vec3)NormalisedAverage(terrainNormals));
                    }

                    if (material is SiteContextHiddenGroundMaterial)
                    {
                        // We flip the normals of all terrain surfaces using a hidden ground material.
                        normals = normals.Select(v => - v).ToList();
                    }
                    // Normals are expanded per triangle corner in the same order as the vertices,
                    // so both lists stay the same length.
                    model.Normals.AddRange(mesh.TriangleIndices.Select(i => normals[i]));
                }
            }

            // The single collector covers every expanded vertex of this mesh.
            model.NumIndices = collector.Indices.Count;
            model.IndexCollectors.Add(collector);
            return model;
        }

        /// <summary>
        /// Computes a smoothed normal for every point used by the elevation mesh. Each triangle's
        /// face normal is the normalised cross product of (v2 - v1) and (v0 - v1). Every corner
        /// collects the normals of all triangles touching it, and these are then summed and
        /// normalised. A point shared by triangles with normals (0,0,1) and (1,0,0) gets about
        /// (0.707, 0, 0.707), and points in no triangle get no entry.
        /// </summary>
        private static Dictionary<int, dvec3> GenerateElevationNormals(ElevationData elevationData)
        {
            var sum = new Dictionary<int, dvec3[]>();

            for (var i = 0; i < elevationData.TriangleIndices.Length; i += 3)
            {
                int[] a = Enumerable.Range(i, 3).Select(j => elevationData.TriangleIndices[j]).ToArray();
                dvec3[] v = a.Select(v => elevationData.Points[v]).ToArray();
                dvec3 normal = dvec3.Cross(v[2] - v[1], v[0] - v[1]).Normalized;
                var normalArray = new[] {normal};
                // Each corner's array grows by one normal for every triangle that uses it.
                foreach (int t in a)
                    sum.AddOrUpdate(t, _ => normalArray, (_, c) => c.Concat(normalArray).ToArray());
            }
            return sum.ToDictionary(kvp => kvp.Key, kvp => NormalisedAverage(kvp.Value));
        }

        private static Coordinate ToCoordinate(dvec3 vec) => new CoordinateZ(vec.x, vec.y, vec.z);

        /// <summary>
        /// Aggregate needs at least one element; both callers pass non-empty sequences.
        /// </summary>
        private static dvec3 NormalisedAverage(IEnumerable<dvec3> normals) => normals.Aggregate((a, b) => a + b).Normalized;

        /// <summary>
        /// Terrain is merged into one model unless site context mode is enabled, in which case the
        /// per-triangle items are kept for later changes.
        /// </summary>
        private void CreateModelAndInstance(SiteContextMetaData metaData, IEltadorWorldApi worldApi, IEltadorEntityGroupApi entityGroupApi)
        {
            CreateModelAndInstance(metaData, worldApi, entityGroupApi,
                mergeModel: !_siteContextModeState.IsEnabled);
        }

        /// <summary>
        /// Builds the renderer side of one metadata group and marks it Visible. Only terrain is
        /// reshaped first: merged terrain replaces its items with a single item, and unmerged
        /// terrain takes every per-triangle item from _elevationTriangleItems. Each item then gets
        /// a new model and an instance.
        /// </summary>
        private void CreateModelAndInstance(SiteContextMetaData metaData, IEltadorWorldApi worldApi, IEltadorEntityGroupApi entityGroupApi, bool mergeModel)
        {
            MetadataVisualization model = _allItems[metaData];

            if (metaData is SiteContextElevationMetaData)
            {
                // Merge the terrain into a single model
                if (mergeModel)
                {
                    // Combines the ModelData of all terrain items into a fresh model.
                    ModelData existing = model.Items.Select(i => i.ModelData).Aggregate(
                        new ModelData(),
                        (ModelData existing, ModelData current) =>
                        {
                            existing.Add(current);
                            return existing;
                        });

                    existing.FamilyClass = FamilyClass.Other;

                    // Collectors other than hidden ground are folded into the first one, so the
                    // merged terrain has a single collector with that first collector's material,
                    // and hidden-ground surfaces drop out. Aggregate without a seed needs at least
                    // one such collector.
                    IndexCollector collector = existing.IndexCollectors
                        .Where(c => c.MaterialId != _hiddenGroundMaterialId)
                        .Aggregate((IndexCollector existing, IndexCollector current) =>
                        {
                            existing.Indices.AddRange(current.Indices);
                            return existing;
                        });

                    existing.IndexCollectors.Clear();
                    existing.IndexCollectors.Add(collector);

                    // The merged item replaces the per-triangle items in this record; the
                    // per-triangle items stay in _elevationTriangleItems for a later split.
                    model.Items = new SiteContextRendererItem[] { new SiteContextRendererItem(existing) };
                }
                else
                {
                    // Create an unmerged set of terrain geometry so we can modify parts of it later
                    model.Items = _elevationTriangleItems.Values.ToArray();
                }
            }


            foreach (SiteContextRendererItem sentModel in model.Items)
            {
                CreateModelInRenderer(sentModel, worldApi);
                CreateInstanceInRenderer(metaData, sentModel, worldApi, entityGroupApi);
            }

            model.State = ItemState.Visible;
        }

        // Create a model data containing the site context shape in the renderer
        private void CreateModelInRenderer(SiteContextRendererItem sentModel, IEltadorWorldApi worldApi)
        {
            // Each call takes a fresh model id, so recreating an item gives it a new id.
            int modelId = _eltadorViewIdManager.ModelIds.GetId();
            worldApi.CreateModelFromGeometry(modelId, sentModel.ModelData);
            sentModel.Model.ModelId = modelId;
        }

        private void CreateInstanceInRenderer(SiteContextMetaData metaData, SiteContextRendererItem sentModel, IEltadorWorldApi worldApi, IEltadorEntityGroupApi entityGroupApi)
        {
            // Create an instance of that model in the renderer
            var instanceParams = ModelInstanceParams.FromMatrix(SiteContextTransformation);
            // Each instance uses SiteContextTransformation as it stands at creation, so a later
            // change only affects instances created or re-added afterwards.
            worldApi.AddModelInstance(sentModel.Model.ModelId, sentModel.InstanceId, ref instanceParams);

            entityGroupApi.AddModelInstanceToEntityGroup(EntityGroupId, (uint)sentModel.Model.ModelId, (uint)sentModel.InstanceId);
            sentModel.Model.UsageCount++;
            // Recorded for mouse events and overlap queries; the key is overwritten if the item is
            // instanced again.
            _instanceIDs[(RendererInstanceId)sentModel] = metaData;
        }

        /// <summary>
        /// Returns the metadata of site-context instances that the renderer reports as intersecting
        /// within EntityGroupId. It returns empty when nothing has been instanced or the query API
        /// is missing, and throws EltadorRendererException when the query fails. Geometry and
        /// placeholder hits are both mapped back through _instanceIDs; unknown ids are skipped, and
        /// an item with several intersecting instances appears more than once.
        /// </summary>
        public async Task<IEnumerable<SiteContextMetaData>> GetOverlappingItemsAsync()
        {
            if (_instanceIDs.Count == 0) return Enumerable.Empty<SiteContextMetaData>();

            var items = new List<SiteContextMetaData>();
            using IEltadorApiScope apiScope = _instance.BeginApiScope();
            if (!apiScope.TryGetIntersectionQueryApi(out var queryApi)) return items;

            IntersectionQueryResult queryResult = await queryApi.QueryIntersectionsOfGroup(EntityGroupId);
            if (queryResult.Result != EltadorResult.Success)
                throw new EltadorRendererException(queryResult.Result, "Could not query site context intersections");

            foreach (var id in queryResult.IntersectingModelInstanceIds)
            {
                if (_instanceIDs.TryGetValue(new RendererInstanceId(id.ModelId, id.InstanceId, SceneEntityType.GeometryModel), out SiteContextMetaData metaData))
                    items.Add(metaData);
            }
            foreach (var id in queryResult.IntersectingPlaceholderInstanceIds)
            {
                if (_instanceIDs.TryGetValue(new RendererInstanceId(id.ModelId, id.InstanceId, SceneEntityType.PlaceholderModel), out SiteContextMetaData metaData))
                    items.Add(metaData);
            }
            
            return items;
        }

        /// <summary>
        /// Applies one visual effect, in a single call, to every renderer instance of each given
        /// item whatever its state; unknown items are logged and skipped.
        /// </summary>
        public void SetItemHighlights(IEnumerable<SiteContextMetaData> items, IVisualEffect effect)
        {
            using IEltadorApiScope apiScope = _instance.BeginApiScope();
            if (!apiScope.TryGetInteractionApi(out var interactionApi)) return;

            List<RendererInstanceId> instances = new List<RendererInstanceId>();
            foreach (SiteContextMetaData item in items)
            {
                bool itemExists = _allItems.TryGetValue(item, out MetadataVisualization metadataVisualization);
                if (!itemExists)
                {
                    _logger.LogDebug($"Item {item.Id} not found. An item's highlight should be configured before it is hidden.");
                    continue;
                }

                instances.AddRange(metadataVisualization.Items.Select(instance => (RendererInstanceId)instance));
            }

            interactionApi.SetVisualEffects(instances, effect);
        }

        /// <summary>
        /// Removes the instances of visible items from the world and from EntityGroupId but keeps
        /// their models, so ShowItems can add them back cheaply. Unknown or non-visible items are
        /// skipped, and the finally block closes the world update even if a removal throws.
        /// </summary>
        public void HideItems(IEnumerable<SiteContextMetaData> items)
        {
            using IEltadorApiScope apiScope = _instance.BeginApiScope();
            if (!apiScope.TryGetWorldApi(out var worldApi) ||
                !apiScope.TryGetEntityGroupApi(out var entityGroupApi)) return;

            lock (RendererLocks.WorldUpdateLock)
            {
                worldApi.BeginUpdateWorld();
                try
                {
                    foreach (SiteContextMetaData item in items)
                    {
                        if (!_allItems.TryGetValue(item, out MetadataVisualization viz)) continue;
                        if (viz.State != ItemState.Visible) continue;

                        foreach (SiteContextRendererItem instance in viz.Items)
                        {
                            // Remove the instances of this model from the world
                            worldApi.RemoveModelInstance(instance.Model.ModelId, instance.InstanceId);

                            // Remove the instances from the entity group
                            entityGroupApi.RemoveModelInstanceFromEntityGroup(EntityGroupId,
                                (uint)instance.Model.ModelId, (uint)instance.InstanceId);
                        }

                        viz.State = ItemState.Hidden;
                    }
                }
                finally
                {
                    worldApi.UpdateWorld(null);
                    worldApi.EndUpdateWorld();
                }
            }
        }

        /// <summary>
        /// Makes items visible. Unsent groups are built from scratch, Hidden ones get their
        /// instances re-added at the current SiteContextTransformation, and Visible ones are left
        /// alone. Unknown items are skipped.
        /// </summary>
        public void ShowItems(IEnumerable<SiteContextMetaData> items)
        {
            using IEltadorApiScope apiScope = _instance.BeginApiScope();

            if (!apiScope.TryGetWorldApi(out var worldApi) ||
                !apiScope.TryGetEntityGroupApi(out var entityGroupApi)) return;

            lock (RendererLocks.WorldUpdateLock)
            {
                worldApi.BeginUpdateWorld();
                try
                {
                    foreach (SiteContextMetaData item in items)
                    {
                        if (!_allItems.TryGetValue(item, out MetadataVisualization viz)) continue;
                        switch (viz.State)
                        {
                            case ItemState.Unsent:
                                // The model hasn't been created yet
                                CreateModelAndInstance(item, worldApi, entityGroupApi);
                                break;
                            case ItemState.Hidden:
                                // The model was hidden: re-send the instance with the stored transformation
                                foreach (SiteContextRendererItem instance in viz.Items)
                                {
                                    // _instanceIDs still holds the entries from creation, since
                                    // hiding does not remove them.
                                    ModelInstanceParams instanceParams = ModelInstanceParams.FromMatrix(SiteContextTransformation);
                                    worldApi.AddModelInstance(instance.Model.ModelId, instance.InstanceId, ref instanceParams);
                                    entityGroupApi.AddModelInstanceToEntityGroup(
                                        EntityGroupId, (uint)instance.Model.ModelId, (uint)instance.InstanceId);
                                }

                                break;
                            case ItemState.Visible:
                                break;
                        }

                        viz.State = ItemState.Visible;
                    }
                }
                finally
                {
                    worldApi.UpdateWorld(null);
                    worldApi.EndUpdateWorld();
                }
            }
        }

        // Remove all the models for items that are not currently visible to the user
        private void RemoveHiddenModels()
        {
            // Materialised once, so the emptiness check and the loop see the same items.
            MetadataVisualization[] viz = HiddenItems.ToArray();
            if (!viz.Any()) return;

            using IEltadorApiScope apiScope = _instance.BeginApiScope();

            if (!apiScope.TryGetWorldApi(out var worldApi)) return;

            lock (RendererLocks.WorldUpdateLock)
            {
                foreach (MetadataVisualization item in viz)
                {
                    foreach (SiteContextRendererItem subitem in item.Items)
                    {
                        // Only models are removed here, because hidden items no longer have
                        // instances in the world. The item then becomes Unsent, so ShowItems
                        // rebuilds it with new model ids.
                        worldApi.RemoveModel(subitem.Model.ModelId);
                        subitem.Model.UsageCount--;
                        _instanceIDs.Remove((RendererInstanceId)subitem);
                    }

                    item.State = ItemState.Unsent;
                }
            }
        }

        // Remove the site context and its materials from the renderer
        public void RemoveSiteContextWithWorldUpdate()
        {
            using IEltadorApiScope apiScope = _instance.BeginApiScope();
            if (!apiScope.TryGetWorldApi(out var worldApi) || !apiScope.TryGetEntityGroupApi(out var entityGroupApi))
                return;

            // After committing the removal, it waits for one frame to be rendered before
            // returning.
            lock (RendererLocks.WorldUpdateLock)
            {
                worldApi.BeginUpdateWorld();
                RemoveExistingSiteContext(worldApi, entityGroupApi);
                worldApi.UpdateWorld(null);
                worldApi.EndUpdateWorld();
                worldApi.WaitForNumFramesRendered(1);
            }
        }

        /// <summary>
        /// Performs the same removal without the world lock and without a world update bracket of
        /// its own.
        /// </summary>
        public void RemoveSiteContext()
        {
            using IEltadorApiScope apiScope = _instance.BeginApiScope();
            if (!apiScope.TryGetWorldApi(out var worldApi) ||
                !apiScope.TryGetEntityGroupApi(out var entityGroupApi))
                return;

            RemoveExistingSiteContext(worldApi, entityGroupApi);
        }

        /// <summary>
        /// Removes the instances and models of every sent item, Hidden as well as Visible, while
        /// Unsent items have no renderer models and are skipped. Each material id is then released
        /// from the shared collection and removed from the renderer, and finally the groups and
        /// local state are reset.
        /// </summary>
        private void RemoveExistingSiteContext(IEltadorWorldApi worldApi, IEltadorEntityGroupApi entityGroupApi)
        {
            RemoveInstances(
                _allItems.Values.Where(s => s.State is not ItemState.Unsent).SelectMany(s => s.Items).ToArray(),
                worldApi, entityGroupApi);

            foreach (var material in _materials.Values)
            {
                _materialCollection.RemoveId(material, out int materialId);
                worldApi.RemoveMaterial(materialId);
            }

            ResetSiteContextState();
        }

        // Remove the given instances and their models from the renderer.
        private static void RemoveInstances(IEnumerable<SiteContextRendererItem> sentInstances, IEltadorWorldApi worldApi, IEltadorEntityGroupApi entityGroupApi)
        {
            // Order for each item: leave the entity group, remove the instance, then remove the
            // model.
            foreach (SiteContextRendererItem item in sentInstances)
            {
                entityGroupApi.RemoveModelInstanceFromEntityGroup(EntityGroupId, (uint) item.Model.ModelId, (uint) item.InstanceId);
                worldApi.RemoveModelInstance(item.Model.ModelId, item.InstanceId);

                item.Model.UsageCount--;

                worldApi.RemoveModel(item.Model.ModelId);
            }
        }
        
        /// <summary>
        /// Empties both entity groups by recreating them and clears the local records; no renderer
        /// models are removed here.
        /// </summary>
        public void ResetSiteContextState()
        {
            using IEltadorApiScope apiScope = _instance.BeginApiScope();
            
            if (apiScope.TryGetEntityGroupApi(out var entityGroupApi))
            {
                ResetEntityGroup(entityGroupApi, EntityGroupId);
                ResetEntityGroup(entityGroupApi, PlaceHolderEntityGroupId);
            }
            
            _materials.Clear();
            _allItems.Clear();
            _instanceIDs.Clear();
            _elevationTriangleItems.Clear();
            _placeholderInstanceParams.Clear();
            _isPlaceholderVisible = false;
        }
        
        /// <summary>
        /// Swaps the visible site-context geometry for placeholder models in one world update and
        /// sets _isPlaceholderVisible, throwing if placeholders are already shown. Cancellation is
        /// checked per group and once more before UpdateWorld, so nothing is committed after a
        /// cancel. EndUpdateWorld still runs, and the catch block restores the geometry and
        /// rethrows.
        /// </summary>
        public void ReplaceSiteContextWithPlaceholder(CancellationToken cancellationToken = default)
        {
            try
            {
                if (_isPlaceholderVisible)
                    throw new InvalidOperationException("Site Models have already been replaced by Placeholders");

                using var apiScope = _instance.BeginApiScope();
                if (!apiScope.TryGetWorldApi(out var worldApi))
                    return;

                lock (RendererLocks.WorldUpdateLock)
                {
                    worldApi.BeginUpdateWorld();
                    try
                    {
                        InternalReplaceSiteContextWithPlaceholder(cancellationToken);
                        cancellationToken.ThrowIfCancellationRequested();
                        worldApi.UpdateWorld(null);
                    }
                    finally
                    {
                        worldApi.EndUpdateWorld();
                    }
                    worldApi.WaitForNumFramesRendered(1);
                    // Set only after a complete swap; an early return for a missing world API
                    // leaves it false.
                    _isPlaceholderVisible = true;
                }
            }
            catch (OperationCanceledException)
            {
                // Make sure we don't leave site context items on placeholders if cancelled
                // in the middle of placeholder creation
                InternalReplacePlaceholderWithSiteMode();
                throw;
            }
        }

        /// <summary>
        /// Builds one placeholder per group of visible items. In one batch it then adds the
        /// placeholder instances to the placeholder group and removes the original geometry
        /// instances from EntityGroupId and from the world. The geometry models and their Visible
        /// state are kept, which lets InternalReplacePlaceholderWithSiteMode re-add the same
        /// instances.
        /// </summary>
        private void InternalReplaceSiteContextWithPlaceholder(CancellationToken cancelationToken)
        {
            using var apiScope = _instance.BeginApiScope();
            if (!apiScope.TryGetWorldApi(out var worldApi) ||
                !apiScope.TryGetEntityGroupApi(out var entityGroupApi) ||
                !apiScope.TryGetPlaceholderApi(out var placeholderApi))
                return;

            var instancesToRemove = new List<ModelEntityId>();

            // Each building and each landmark gets its own group keyed by its metadata, while
            // every other item is grouped by its metadata type. Ten buildings plus three street
            // entries of one type give eleven groups.
            foreach (var group in _allItems.GroupBy(kvp =>
                         (object)(kvp.Key is SiteContextBuildingMetaData or SiteContextLandmarkMetaData ? kvp.Key : kvp.Key.GetType())))
            {
                cancelationToken.ThrowIfCancellationRequested();
                IEnumerable<SiteContextRendererItem> sentItems = group
                    .Where(kvp => kvp.Value.State == ItemState.Visible)
                    .SelectMany(kvp => kvp.Value.Items);

                // Groups with no visible items create no placeholder.
                if (!sentItems.Any())
                    continue;

                var modelId = (uint)_eltadorViewIdManager.PlaceholderIds.GetId();

                // All visible items of the group are merged into one ModelData, which is then
                // copied into PlaceholderData with the hidden-ground collectors dropped.
                ModelData combinedModelData = sentItems.Aggregate(new ModelData(), (existing, next) =>
                {
                    existing.Add(next.ModelData);
                    return existing;
                });

                PlaceholderData modelData = new();
                modelData.Vertices.AddRange(combinedModelData.Vertices);
                modelData.Normals.AddRange(combinedModelData.Normals);
                modelData.IndexCollectors.AddRange(
                    combinedModelData.IndexCollectors.Where(c => c.MaterialId != _hiddenGroundMaterialId));
                modelData.NumIndices = combinedModelData.NumIndices;

                placeholderApi.CreatePlaceholderModel(modelId, modelData);

                var instanceId = (uint)_placeholderInstanceIdManager.GetId();

                PlaceholderInstanceParams placeholderInstance = PlaceholderInstanceParams.CreateDefault();
                placeholderInstance.Transformation = SiteContextTransformation.ToPlaceholderTransformation();

                // The tint comes from the first collector of the merged data, through the colours
                // stored when the materials were sent.
                vec4 color = _materialColors[combinedModelData.IndexCollectors[0].MaterialId];
                placeholderInstance.DiffuseR = color.r;
                placeholderInstance.DiffuseB = color.b;
                placeholderInstance.DiffuseG = color.g;
                // Buildings and landmarks are drawn partly transparent; other groups are opaque.
                placeholderInstance.DiffuseA = group.Key is SiteContextBuildingMetaData or SiteContextLandmarkMetaData ? 0.65f : 1f;

                // Ambient is the diffuse colour doubled and clamped to 0..1, so a channel of 0.3
                // becomes 0.6 and one of 0.7 becomes 1.
                vec4 clampedColor = vec4.Clamp(color * 2, vec4.Zero, vec4.Ones);
                placeholderInstance.AmbientR = clampedColor.r;
                placeholderInstance.AmbientB = clampedColor.b;
                placeholderInstance.AmbientG = clampedColor.g;
                placeholderInstance.AmbientA = 1;
                
                // Stored so that UpdateSiteContextPlaceholderTransformation can apply a new
                // transformation to this instance later.
                _placeholderInstanceParams.Add(new RendererInstanceId(modelId, instanceId, SceneEntityType.PlaceholderModel),
                    placeholderInstance);
                
                instancesToRemove.AddRange(
                    sentItems.Select(i => new ModelEntityId((uint)i.Model.ModelId, (uint)i.InstanceId)));
            }

            // The batch covers every entry in _placeholderInstanceParams, which
            // InternalReplacePlaceholderWithSiteMode clears between swaps.
            var placeholderInstances = _placeholderInstanceParams.Select(p =>
                (new ModelEntityId(p.Key.ModelId, p.Key.InstanceId), p.Value));
            placeholderApi.AddPlaceholderInstances(placeholderInstances, out var placeholderResults);
            entityGroupApi.AddPlaceholderInstancesToEntityGroup(PlaceHolderEntityGroupId,
                placeholderInstances.Select(p => p.Item1), out placeholderResults);
            // Geometry instances leave the group and the world, but _instanceIDs keeps them for
            // the way back.
            entityGroupApi.RemoveModelInstancesFromEntityGroup(EntityGroupId, instancesToRemove, out placeholderResults);
            worldApi.RemoveModelInstances(instancesToRemove, out placeholderResults);
        }

        /// <summary>
        /// Brings the geometry back after placeholders and throws if placeholders are not shown. A
        /// given transformation replaces SiteContextTransformation first, so the restored instances
        /// appear at the new place.
        /// </summary>
        public void ReplacePlaceholderWithSiteContext(mat4? updatedTransformation = default)
        {
            if (!_isPlaceholderVisible)
                throw new InvalidOperationException("Placeholders have already been replaced by Site Models");

            if (updatedTransformation.HasValue)
            {
                SiteContextTransformation = updatedTransformation.Value;
            }
            
            InternalReplacePlaceholderWithSiteMode();
        }
        
        /// <summary>
        /// Removes all placeholders, clears their records and empties the placeholder group. It
        /// then re-adds every Visible item's instance with one shared set of instance params and
        /// puts it back into EntityGroupId. It also undoes a cancelled swap, which is why it does
        /// not check _isPlaceholderVisible.
        /// </summary>
        private void InternalReplacePlaceholderWithSiteMode()
        {
            using var apiScope = _instance.BeginApiScope();
            if (!apiScope.TryGetWorldApi(out var worldApi) || !apiScope.TryGetEntityGroupApi(out var entityGroupApi) ||
                !apiScope.TryGetPlaceholderApi(out var placeholderApi))
                return;

            lock (RendererLocks.WorldUpdateLock)
            {
                worldApi.BeginUpdateWorld();

                placeholderApi.RemoveAllPlaceholders();
                _placeholderInstanceParams.Clear();
                ResetEntityGroup(entityGroupApi, PlaceHolderEntityGroupId);

                ModelInstanceParams sharedModelParams = ModelInstanceParams.FromMatrix(SiteContextTransformation);

                // Enumerated twice below, once for the world and once for the entity group;
                // nothing changes the visible items between the two passes.
                var placeholderInstances = VisibleItems.SelectMany(s => s.Items)
                    .Select(l =>
                        (new ModelEntityId((uint)l.Model.ModelId, (uint)l.InstanceId), sharedModelParams));
                
                worldApi.AddModelInstances(placeholderInstances, out var worldResults);
                entityGroupApi.AddModelInstancesToEntityGroup(EntityGroupId,
                    placeholderInstances.Select(m => m.Item1), out worldResults);

                worldApi.UpdateWorld(null);
                worldApi.EndUpdateWorld();
                worldApi.WaitForNumFramesRendered(1);

                _isPlaceholderVisible = false;
            }
        }

        /// <summary>
        /// A group is emptied by removing it and creating it again.
        /// </summary>
        private static void ResetEntityGroup(IEltadorEntityGroupApi entityGroupApi, int entityGroupId)
        {
            entityGroupApi.RemoveEntityGroup(entityGroupId);
            entityGroupApi.CreateEntityGroup(entityGroupId);
        }

        /// <summary>
        /// Builds a matrix that places the site so the given target position lands on the
        /// bounding-box centre of the queried entities, rotated about Z by the given degrees. It
        /// returns identity if the API or the bounding-box query fails.
        /// </summary>
        public async Task<mat4> GetAlignmentTransformationAsync(vec3 targetSitePositionRelativeToCenter,
            double rotation)
        {
            using IEltadorApiScope apiScope = _instance.BeginApiScope();

            if (!apiScope.TryGetEntityGroupApi(out var entityGroupApi))
                return mat4.Identity;

            var boundingBoxResult = await entityGroupApi.GetEntityGroupBoundingBox(UngroupedEntitiesId);
            
            if (boundingBoxResult.Result != EltadorResult.Success)
                return mat4.Identity;

            BoundingBox boundingBox = boundingBoxResult.BoundingBox;
            var boundingBoxCenter = vec3.Mix(boundingBox.Min, boundingBox.Max, 0.5f);

            // The transformation moves the site to align the center with origin whilst preserving a shared Z-axis height
            mat4 transformationWithinEditWorld =
                mat4.Translate(boundingBoxCenter.x, -boundingBoxCenter.z, boundingBox.Min.y)
                * mat4.RotateZ((float)rotation.DegreeToRadian())
                * mat4.Translate(-targetSitePositionRelativeToCenter);

            // Read right to left: subtract the target position, rotate about Z, then move to the
            // box centre's x, its negated z and the box's lowest y. WorldTransformation then turns
            // the result into renderer axes.
            return WorldTransformation * transformationWithinEditWorld;
        }
        
        /// <summary>
        /// Replaces the terrain items for the given segments. Each old item is found by triangle
        /// index and, if the terrain has been sent, has its highlight cleared and is removed from
        /// the renderer. New items built with ToRendererItem get models if the terrain is Hidden or
        /// Visible, and instances only if it is Visible. The elevation metadata record and every
        /// segment's old item must exist, or the dictionary lookups throw.
        /// </summary>
        public void UpdateTerrain(IEnumerable<SiteContextTerrainSegment> terrainDelta)
        {
            if (!terrainDelta.Any()) return;

            using var apiScope = _instance.BeginApiScope();
            
            if (!apiScope.TryGetWorldApi(out IEltadorWorldApi worldApi) ||
                !apiScope.TryGetEntityGroupApi(out IEltadorEntityGroupApi entityGroupApi) ||
                !apiScope.TryGetInteractionApi(out IEltadorInteractionApi interactionApi))
                return;

            // Ensure the old terrain is unselected, since we are about to delete it
            void RemoveRendererItem(SiteContextRendererItem rendererItem)
            {
                int modelId = rendererItem.Model.ModelId;
                int instanceId = rendererItem.InstanceId;

                interactionApi.SetVisualEffect((RendererInstanceId)rendererItem, null);

                entityGroupApi.RemoveModelInstanceFromEntityGroup(EntityGroupId, (uint)modelId,
                    (uint)instanceId);
                
                worldApi.RemoveModelInstance(modelId, instanceId);
                worldApi.RemoveModel(modelId);
                
                rendererItem.Model.UsageCount--;
                _instanceIDs.Remove((RendererInstanceId)rendererItem);
            }

            worldApi.BeginUpdateWorld();
            
            try
            {
                lock (RendererLocks.WorldUpdateLock)
                {
                    var deltaItems = new List<SiteContextRendererItem>();
                    MetadataVisualization elevationContext = _allItems[SiteContextElevationMetaData.Default];

                    foreach (SiteContextTerrainSegment id in terrainDelta)
                    {
                        SiteContextRendererItem rendererItem = _elevationTriangleItems[id.ElevationTriangleIndex];
                        if (elevationContext.State != ItemState.Unsent)
                            RemoveRendererItem(rendererItem);
                        deltaItems.Add(rendererItem);
                    }

                    // Keeping the old items minus the replaced ones, plus the new ones, keeps this
                    // record's item list in step with _elevationTriangleItems.
                    SiteContextRendererItem[] terrainItems = elevationContext.Items.Except(deltaItems).ToArray();

                    SiteContextRendererItem[] terrainUpdateItems =
                        terrainDelta.Select(ToRendererItem).ToArray();

                    elevationContext.Items = terrainItems.Concat(terrainUpdateItems).ToArray();

                    if (elevationContext.State != ItemState.Unsent)
                    {
                        foreach (SiteContextRendererItem rendererItem in terrainUpdateItems)
                            CreateModelInRenderer(rendererItem, worldApi);
                    }

                    // Hidden terrain gets models only, so a later ShowItems re-adds the instances
                    // through its Hidden branch.
                    if (elevationContext.State is ItemState.Visible)
                    {
                        foreach (SiteContextRendererItem rendererItem in terrainUpdateItems)
                            CreateInstanceInRenderer(elevationContext.Data, rendererItem, worldApi, entityGroupApi);
                    }
                }
            }
            finally
            {
                worldApi.EndUpdateWorld();
                worldApi.UpdateWorld(null);
            }
        }

        /// <summary>
        /// Moves every placeholder instance to the given transformation by removing and re-adding
        /// them in one world update; SiteContextTransformation itself is not changed.
        /// </summary>
        public void UpdateSiteContextPlaceholderTransformation(mat4 updatedPlaceholderSiteContextTransformation)
        {
            using var apiScope = _instance.BeginApiScope();
            
            if (!apiScope.TryGetPlaceholderApi(out var placeholderApi) ||
                !apiScope.TryGetWorldApi(out var worldApi))
                return;

            PlaceholderTransformation placeholderTransformation =
                updatedPlaceholderSiteContextTransformation.ToPlaceholderTransformation();
            lock (RendererLocks.WorldUpdateLock)
            {
                worldApi.BeginUpdateWorld();

                var placeholdersToUpdate = new List<(ModelEntityId, PlaceholderInstanceParams)>();
                foreach (var placeholder in _placeholderInstanceParams)
                {
                    var placeholderInstanceParams = placeholder.Value;
                    placeholderInstanceParams.Transformation = placeholderTransformation;
                    placeholdersToUpdate.Add((
                        new ModelEntityId(placeholder.Key.ModelId, placeholder.Key.InstanceId),
                        placeholderInstanceParams));
                }

                placeholderApi.RemovePlaceholderInstances(placeholdersToUpdate.Select(p => p.Item1),
                    out var placeholderResults);
                placeholderApi.AddPlaceholderInstances(placeholdersToUpdate, out placeholderResults);

                worldApi.UpdateWorld(null);
                worldApi.EndUpdateWorld();
            }
        }

        /// <summary>
        /// Bounding box of the queried entity group, or default when the API or the query fails.
        /// </summary>
        public async Task<BoundingBox> GetBoundingBoxAsync()
        {
            using var scope = _instance.BeginApiScope();
            if (!scope.TryGetEntityGroupApi(out var entityGroupApi))
                return default;
            var bounds = await entityGroupApi.GetEntityGroupBoundingBox(UngroupedEntitiesId);
            return bounds.Result != EltadorResult.Success ? default : bounds.BoundingBox;
        }

        /// <summary>
        /// Splits terrain into per-triangle models so that single triangles can be changed.
        /// </summary>
        public void EnterInteractiveMode()
        {
            RebuildElevationMesh(false);
        }

        /// <summary>
        /// Merges terrain back into one model, then drops the renderer models of hidden items.
        /// </summary>
        public void LeaveInteractiveMode()
        {
            RebuildElevationMesh(true);
            RemoveHiddenModels();
        }

        /// <summary>
        /// Rebuilds visible terrain by removing its current instances and models and recreating
        /// them either merged or per triangle. It does nothing when no terrain has been sent or the
        /// terrain is not Visible.
        /// </summary>
        private void RebuildElevationMesh(bool merge)
        {
            if (!_allItems.TryGetValue(SiteContextElevationMetaData.Default, out MetadataVisualization elevationContext) ||
                elevationContext.State != ItemState.Visible)
                return; // We need not replace the meshes if they are currently hidden

            using var apiScope = _instance.BeginApiScope();

            if (!apiScope.TryGetWorldApi(out var worldApi) || !apiScope.TryGetEntityGroupApi(out var entityGroupApi))
                return;

            lock (RendererLocks.WorldUpdateLock)
            {
                worldApi.BeginUpdateWorld();

                RemoveInstances(elevationContext.Items, worldApi, entityGroupApi);
                CreateModelAndInstance(SiteContextElevationMetaData.Default, worldApi, entityGroupApi, merge);

                worldApi.EndUpdateWorld();
                worldApi.UpdateWorld(null);
                worldApi.WaitForNumFramesRendered(1);
            }
        }
    }
}
