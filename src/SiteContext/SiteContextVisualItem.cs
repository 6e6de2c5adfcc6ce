/*
 * Turns site-context metadata (streets, landmarks, buildings) and mesh data into scene items whose
 * model, visibility, hover and selection effect follow the owning layer's state. The constructor
 * sorts the metadata into a type and builds a value key from that type, the id, the mesh data and
 * the paper-model flag; the scene then generates a render model from that key. A paper-model mode
 * change replaces the key and raises a ModelKey change, so the model is regenerated. While the
 * layer's transformation tool is active, the item hides itself and registers a placeholder that
 * draws the same geometry with a color derived from its material.
 */
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System;
using System.Threading;
using System.Threading.Tasks;
using Eltador.RendererApi;
using Eltador.SceneModel;
using Eltador.SiteContext;
using Eltador.SiteContext.DataTypes;
using Eltador.ViewModels.PaperModel;
using GlmSharp;

namespace Eltador.ViewModels.SiteContext;

public abstract class SiteContextVisualItem : VisualSceneItem, IPaperModelItem
{
    public abstract string GetDisplayName(System.Globalization.CultureInfo culture);

    protected SiteContextLayer Layer { get; }

    protected override object ModelKey => _modelKey;

    public SiteContextMetaDataKey MetadataKey { get; }

    private SiteContextMetaData _metaData;

    private SiteContextModelKey _modelKey;

    protected SiteContextVisualItem(SiteContextLayer layer, SiteContextMetaData metaData, MeshData meshData)
        : base(layer.Scene)
    {
        Layer = layer;
        _metaData = metaData;
        // Any metadata that is neither a street nor a landmark, including other subclasses, is
        // treated as a building.
        SiteContextMetaDataType type = metaData switch
        {
            SiteContextStreetMetaData => SiteContextMetaDataType.Street,
            SiteContextLandmarkMetaData => SiteContextMetaDataType.Landmark,
            _ => SiteContextMetaDataType.Building,
        };
        MetadataKey = new SiteContextMetaDataKey(metaData.Id, type);
        _modelKey = new SiteContextModelKey(type.ToString(), metaData.Id, meshData, IsPaperModelEnabled);
    }

    private bool IsSelected
    {
        // Hover and selection state is held in the layer's collections, not in the item, and a
        // null collection reads as false.
        get => Layer.SelectedItems?.Contains(this) ?? false;

        // Setting this to true while the layer has no selection collection throws, while setting
        // it to false does nothing.
        set => SetCollectionState(Layer.SelectedItems, value, "Select");
    }

    private bool IsHovered
    {
        get => Layer.HoveredItems?.Contains(this) ?? false;

        set => SetCollectionState(Layer.HoveredItems, value, "Hover");
    }

    /// <summary>
    /// The item also hides while the transformation tool is active, because its placeholder is
    /// shown in its place.
    /// </summary>
    public override bool IsVisible => !SiteContextVisibilityEvaluator.IsHidden(_metaData, Layer.Visibility) && !Layer.IsTransformationToolActive;

    public override bool IsInteractive => Layer.SelectedItems is not null;

    /// <summary>
    /// The arms are checked in order: hovered and selected matches the second arm, selected alone
    /// matches the third, and neither gives null, which means no effect.
    /// </summary>
    public override IVisualEffect Effect => this switch
    {
        { IsHovered: true, IsSelected: false } => Layer.Theme.HoverEffect,
        { IsHovered: true, IsSelected: true } => Layer.Theme.HoverSelectedEffect,
        { IsSelected: true } => Layer.Theme.SelectedEffect,
        _ => null
    };

    /// <summary>
    /// Only AllExceptOverrides turns paper model on; every other mode reads as false.
    /// </summary>
    public bool IsPaperModelEnabled => Layer.Scene.PaperModelMode == PaperModelMode.AllExceptOverrides;

    public void OnPaperModelGlobalStateChanged(PaperModelMode mode)
    {
        // The mode argument is not read; the check uses the scene's current mode, so a
        // notification with no real change raises nothing.
        if (_modelKey.PaperModel == IsPaperModelEnabled)
        {
            return;
        }

        // The key records compare by value, so the changed flag gives a new ModelKey and the scene
        // rebuilds the model.
        _modelKey = _modelKey with { PaperModel = IsPaperModelEnabled };
        OnPropertyChanged(nameof(ModelKey));
    }

    internal void OnEffectChanged() => OnPropertyChanged(nameof(Effect));
    internal void OnVisibilityChanged() => OnPropertyChanged(nameof(IsVisible));
    internal void OnIsInteractiveChanged() => OnPropertyChanged(nameof(IsInteractive));

    /// <summary>
    /// The cast expects the key that ModelKey returned; generation runs synchronously and ignores
    /// the cancellation token.
    /// </summary>
    protected sealed override Task<Model> GenerateModelAsync(object modelKey, CancellationToken cancellationToken = default) => Task.FromResult<Model>(GenerateRenderModel((SiteContextModelKey)modelKey));

    protected virtual RenderModel GenerateRenderModel(SiteContextModelKey modelKey)
    {
        var model = new RenderModel
        {
            FamilyClass = FamilyClass.SiteContext,
            Meshes = ImmutableArray.Create(
                new RenderMesh
                {
                    Submeshes = modelKey.MeshData.Meshes
                        .Select(m => GenerateRenderSubmesh(modelKey, m))
                        .ToImmutableArray()
                }
            )
        };

        return model;
    }

    protected virtual RenderSubmesh GenerateRenderSubmesh(SiteContextModelKey modelKey, SiteContextMesh mesh)
    {
        var renderSubmesh = new RenderSubmesh();
        // The mesh is expanded without indexing, one vertex per triangle index: indices
        // [0,1,2,2,1,3] give 6 vertices and indices 0 to 5.
        renderSubmesh.Vertices = mesh.TriangleIndices
            .Select(i => (vec3)mesh.Points[i])
            .ToImmutableArray();

        renderSubmesh.Indices = Enumerable.Range(0, mesh.TriangleIndices.Length).ToImmutableArray();

        // Roof meshes take the single wall color of their model part, so roofs match their walls.
        // The dictionary lookup throws if the material is missing.
        renderSubmesh.Material = Layer.GetRenderMaterial(modelKey.MeshData.Materials[mesh.Material is SiteContextRoofMaterial ? GetWallMaterial(modelKey, mesh) : mesh.Material], modelKey.PaperModel);

        // Only ground and street meshes get a back-face material: the terrain's ground material if
        // there is terrain, otherwise the mesh's own.
        renderSubmesh.BackMaterial = mesh.Material is SiteContextGroundMaterial or SiteContextStreetMaterial ?
            Layer.GetRenderMaterial(modelKey.MeshData.Terrain?.GroundMaterial ?? modelKey.MeshData.Materials[mesh.Material], modelKey.PaperModel) :
            null;

        return renderSubmesh;
    }

    private SinglePlaceholderItem? _placeholderItem;

    public void OnIsTransformationToolActiveChanged(bool isTransformationToolActive)
    {
        OnPropertyChanged(nameof(IsVisible));

        // A placeholder is added only when the item is not hidden by the visibility rules;
        // otherwise any existing placeholder is removed.
        if (isTransformationToolActive && !SiteContextVisibilityEvaluator.IsHidden(_metaData, Layer.Visibility))
        {
            _placeholderItem = new SinglePlaceholderItem(this);
            Layer.AddPlaceholder(_placeholderItem);
        }
        else if (_placeholderItem != null)
        {
            Layer.RemovePlaceholder(_placeholderItem);
            _placeholderItem = null;
        }
    }

    /// <summary>
    /// Mouse events go to the layer, which owns the hover and selection collections.
    /// </summary>
    protected override void OnRendererMouseInteraction(EntityInteractionEventKind change, EltadorAPI.EntityMouseInteractionParams interactionParams) => Layer.OnItemMouseInteraction(this, change, interactionParams);

    /// <summary>
    /// Value equality over these four fields decides whether the model must be regenerated;
    /// ToString gives, for example, "Street #42".
    /// </summary>
    protected record SiteContextModelKey(string Type, long ID, MeshData MeshData, bool PaperModel)
    {
        public override string ToString() => $"{Type} #{ID}";
    }

    /// <summary>
    /// Key equality compares these fields, and immutable collections compare by reference, not by
    /// contents.
    /// </summary>
    public readonly record struct MeshData(ImmutableArray<SiteContextMesh> Meshes, ImmutableDictionary<SiteContextMaterial, Material> Materials, TerrainItem Terrain);

    private class SinglePlaceholderItem(SiteContextVisualItem owner) : SiteContextPlaceholderItem(owner)
    {
        public override string Name => $"{owner.Name} placeholder";

        /// <summary>
        /// A new key is built on every read, but keys for the same owner compare equal.
        /// </summary>
        protected override object ModelKey => new SiteContextPlaceholderKey(owner);

        public override bool IsInteractive => true;

        /// <summary>
        /// The geometry comes from the owner's current key, not from the key passed in.
        /// </summary>
        protected override Task<Model> GenerateModelAsync(object modelKey, CancellationToken cancellationToken = default) => Task.FromResult<Model>(owner.GeneratePlaceholderModel((SiteContextModelKey)owner.ModelKey));

        public override PlaceholderInstanceMaterial PlaceholderInstanceMaterial
        {
            get
            {
                var ownerKey = (SiteContextModelKey)owner.ModelKey;
                // The color comes only from the first mesh, and First throws if the item has no
                // meshes.
                var mesh = ownerKey.MeshData.Meshes.First();
                var material = ownerKey.MeshData.Materials[mesh.Material is SiteContextRoofMaterial ? GetWallMaterial(ownerKey, mesh) : mesh.Material];

                // HACK: We want the ambient to be approximately 2x the diffuse color, but it has to be clamped to 0-1.
                // The result is approximately a world material based on the same colors.
                var diffuse = new vec4(material.MaterialData.diffuseColorR, material.MaterialData.diffuseColorG, material.MaterialData.diffuseColorB, owner is StreetItem ? 1f : 0.65f);
                // For example, a diffuse of (0.3, 0.6, 0.2) doubles to (0.6, 1.2, 0.4) and clamps
                // to (0.6, 1.0, 0.4). Alpha is then forced to 1, while the diffuse alpha is 1 for
                // streets and 0.65 otherwise.
                var ambientWithAlphaForSomeReason = vec4.Clamp(diffuse * 2f, vec4.Zero, vec4.Ones);

                return PlaceholderInstanceMaterial.Default with
                {
                    Diffuse = diffuse,
                    Ambient = ambientWithAlphaForSomeReason with { a = 1f }
                };
            }
        }

        protected record SiteContextPlaceholderKey(SiteContextVisualItem Owner)
        {
            public override string ToString() => $"{Owner.ModelKey} (placeholder)";
        }
    }

    /// <summary>
    /// Wall meshes of the same color count as one here. Single throws if the model part has no wall
    /// or has walls of more than one color.
    /// </summary>
    private static SiteContextWallMaterial GetWallMaterial(SiteContextModelKey modelKey, SiteContextMesh mesh) => modelKey.MeshData.Meshes
        .Where(otherMesh => otherMesh.ModelPart == mesh.ModelPart)
        .Select(m => m.Material)
        .OfType<SiteContextWallMaterial>()
        .Distinct<SiteContextWallMaterial>(MaterialColorComparer.Instance)
        .Single();

    /// <summary>
    /// Uses the same non-indexed expansion as the render submeshes, without materials.
    /// </summary>
    protected PlaceholderModel GeneratePlaceholderModel(SiteContextModelKey modelKey) => new()
    {
        Meshes = modelKey.MeshData.Meshes
            .Select(m => GeneratePlaceholderMesh(m, modelKey))
            .ToImmutableArray()
    };

    protected PlaceholderMesh GeneratePlaceholderMesh(SiteContextMesh mesh, SiteContextModelKey modelKey) => new()
    {
        Vertices = mesh.TriangleIndices
            .Select(i => (vec3)mesh.Points[i])
            .ToImmutableArray(),
        Indices = Enumerable.Range(0, mesh.TriangleIndices.Length).ToImmutableArray()
    };

    /// <summary>
    /// The exception message joins the verb into the text, for example "Cannot Hover an asset while
    /// AssetLayer.HoveredAssets is null."
    /// </summary>
    private void SetCollectionState(SiteContextSelection? collection, bool include, string verb)
    {
        if (collection is null)
        {
            if (include)
            {
                throw new InvalidOperationException($"Cannot {verb} an asset while AssetLayer.{verb}edAssets is null.");
            }

            return;
        }

        if (include)
        {
            collection.Add(this);
        }
        else
        {
            collection.Remove(this);
        }
    }
}
