/*
 * Represents one asset in the 3D scene, either being prepared for placement or already placed from
 * a CAD instance. Selection and hover state live in collections on the owning assets layer, and
 * the visual effect is derived from them. Changes to the variant, customizations or persistent id
 * rebuild two model keys, one for the full render model and one for the placeholder, which the
 * scene uses to request models. Model generation dispatches on the key type: render models are
 * built from the asset package's buffers, and placeholders come from a cached outline or fall back
 * to a bounding box. Checkpoints capture editable state so it can be restored later.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Eltador.Cad.Assets;
using Eltador.Cad.ExportedWorld;
using Eltador.Cad.FlatWorld;
using Eltador.ExtensionMethods;
using Eltador.FileFormats;
using Eltador.FileFormats.AssetFormat;
using Eltador.FileFormats.AssetFormat.Serialization;
using Eltador.SceneModel;
using Eltador.ViewModels.Assets;
using Eltador.ViewModels.Assets.Customization;
using Eltador.ViewModels.PaperModel;
using Eltador.ViewModels.Renderer;
using Eltador.RendererApi;
using GlmSharp;

namespace Eltador.ViewModels.Assets;

/// <summary>
/// Scene item for one asset; its identity and CAD state come from the constructor, while
/// interaction state is read from the assets layer on each access.
/// </summary>
public class AssetSceneItem : VisualSceneItem, IPaperModelItem, ICadPersistentItem
{
    #region Fields

    /// <summary>
    /// Assigned only by the CAD-instance constructor from the instance's read-only flag, so items
    /// created for a new placement stay false.
    /// </summary>
    private readonly bool _isCadReadOnly;

    /// <summary>
    /// Null until the item is built from a CAD instance; the setter is private, so only the
    /// constructor assigns it.
    /// </summary>
    private FlatWorldContentInstanceId? _cadId;
    private Guid _variantId;
    /// <summary>
    /// Also feeds the paper model filter, so changing it rebuilds the render model key in
    /// OnPropertyChanged.
    /// </summary>
    private CadPersistentId? _persistentId;
    
    private AssetDisplayMode _displayMode;
    private PlacedAssetCustomizations _customizations;

    #endregion

    #region Properties

    public override string Name { get; }

    /// <summary>Gets the <see cref="Asset.AssetsLayer"/> this asset belongs to.</summary>
    public AssetsLayer AssetsLayer { get; }

    /// <summary>Gets the identifier of the asset CAD definition.</summary>
    public AssetSourceType Source { get; }

    /// <summary>Gets the identifier of the FWS asset group.</summary>
    public FlatWorldAssetGroupId? Group { get; }

    /// <summary>Gets the CAD identifier of the asset.</summary>
    /// <seealso cref="CadTransaction"/>
    public FlatWorldContentInstanceId? CadId
    {
        get => _cadId;
        private set
        {
            SetProperty(ref _cadId, value);
        }
    }

    /// <summary>
    /// True when the CAD instance is read-only or when another edit of this item's group is in
    /// progress.
    /// </summary>
    public virtual bool IsReadOnly => _isCadReadOnly || IsEditedElsewhere;

    /// <summary>
    /// Interaction is possible only while the layer has a selection collection, because selecting
    /// with a null collection throws in SetCollectionState.
    /// </summary>
    public override bool IsInteractive => AssetsLayer.SelectedAssets is not null;

    /// <summary>Gets a value indicating whether this asset is a member of an asset group that is currently edited by the user. Readonly assets are hidden when they are edited elsewhere and group members are usually at least readonly.</summary>
    public bool IsEditedElsewhere => Group is not null && AssetsLayer.EditedAssetGroups.Contains(Group) && !AssetsLayer.PendingChanges.ContainsKey(this);

    public Guid VariantId
    {
        get => _variantId;
        set
        {
            SetProperty(ref _variantId, value);
        }
    }
    
    /// <summary>Gets the CAD persistent id of the asset.</summary>
    /// <seealso cref="CadTransaction"/>
    public CadPersistentId? PersistentId
    {
        get => _persistentId;
        private set
        {
            SetProperty(ref _persistentId, value);
        }
    }

    /// <summary>
    /// Membership in the layer's selection is the only storage, so selecting through the layer or
    /// through this property gives the same result; a null collection reads as false.
    /// </summary>
    public bool IsSelected
    {
        get => AssetsLayer.SelectedAssets?.Contains(this) ?? false;
        set => SetCollectionState(AssetsLayer.SelectedAssets, value, "Select");
    }

    /// <summary>
    /// Same pattern as IsSelected, backed by the layer's hover collection.
    /// </summary>
    public bool IsHovered
    {
        get => AssetsLayer.HoveredAssets?.Contains(this) ?? false;
        set => SetCollectionState(AssetsLayer.HoveredAssets, value, "Hover");
    }
    
    /// <summary>Gets or sets a value indicating whether this <see cref="AssetSceneItem"/> is currently being hovered with a drag-select gesture.</summary>
    private bool IsInActiveDragSelect { get; set; }
    
    /// <summary>
    /// Drag-select highlighting counts as hover, so a box-select preview uses the same effects as a
    /// mouse hover.
    /// </summary>
    public override IVisualEffect? Effect
    {
        get
        {
            var isHovered = IsHovered || IsInActiveDragSelect;
            var isSelected = IsSelected;
            var isReadOnly = IsReadOnly;

            // The arms are checked in order, so a hovered read-only item always gets the read-only
            // hover effect, even when selected. An item that is neither hovered nor selected gets
            // null, meaning no effect.
            return isHovered switch
            {
                false when isSelected => AssetsLayer.Theme.SelectedEffect,

                true when isReadOnly => AssetsLayer.Theme.HoverEffectReadonly,
                true when !isSelected => AssetsLayer.Theme.HoverEffectDefault,
                true when isSelected => AssetsLayer.Theme.HoverEffectSelected,

                _ => null
            };
        }
    }

    /// <summary>
    /// These four names return false, so changing them does not invalidate the scene;
    /// OnIsEditedElsewhereChanged raises Effect separately. Every other name is decided by the base
    /// class.
    /// </summary>
    protected override bool PropertyInvalidatesScene(string propertyName)
    {
        return propertyName switch
        {
            nameof(IsHovered) => false,
            nameof(IsSelected) => false,
            nameof(IsEditedElsewhere) => false,
            nameof(IsReadOnly) => false,
            _ => base.PropertyInvalidatesScene(propertyName)
        };
    }

    public AssetDisplayMode DisplayMode
    {
        get => _displayMode;
        set
        {
            SetProperty(ref _displayMode, value);
        }
    }

    public PlacedAssetCustomizations Customizations
    {
        get => _customizations;
        set
        {
            SetProperty(ref _customizations, value);
        }
    }

    // we only need two model keys at a time so we can allocate the array in advance
    // note that this must not be static to not break multithreading (probably)
    private readonly object[] _bothModelKeys = new object[2];

    /// <summary>
    /// Slot 0 holds the render model key and slot 1 holds the placeholder key; both slots are
    /// filled in OnPropertyChanged.
    /// </summary>
    private RenderModelKey CurrentRenderModelKey { get => (RenderModelKey)_bothModelKeys[0]; set => _bothModelKeys[0] = value; }

    /// <summary>
    /// Rebuilt only when VariantId changes, because the placeholder depends only on variant and
    /// source and not on customizations.
    /// </summary>
    public PlaceholderKey PlaceholderModelKey => (PlaceholderKey)_bothModelKeys[1];

    /// <summary>
    /// Every display mode except Full shows the placeholder model.
    /// </summary>
    protected override object ModelKey => DisplayMode != AssetDisplayMode.Full
            ? PlaceholderModelKey
            : CurrentRenderModelKey;

    /// <summary>
    /// Returns the shared array itself, so both keys are always offered to the scene and later
    /// writes to either slot show through this enumerable.
    /// </summary>
    protected override IEnumerable<object>? AdditionalModelKeys => _bothModelKeys;

    #endregion

    #region Placement Process
    
    /// <summary>Gets a value indicating whether this <see cref="AssetSceneItem"/> is currently being placed using one of placement processes of the <see cref="AssetsLayer"/>. This property is <see langword="true"/> during the placement process and <see langword="false"/> afterwards.</summary>
    public bool IsBeingPlaced { get; internal set; }

    /// <summary>
    /// Hides the item while a placement process is running.
    /// </summary>
    public override bool IsVisible => !IsBeingPlaced;
    
    #endregion

    #region Paper Model

    /// <summary>Gets a value indicating whether the item is rendered in the 3D view when in paper model mode. If this value is <see langword="false"/>, the asset will be hidden in paper model mode (but not in normal mode).</summary>
    public bool IsPaperModelEnabled => AssetsLayer.Scene.PaperModelMode != PaperModelMode.Disabled && PassesPaperModelFilter();

    #endregion
    
    #region Constructor
    
    /// <summary>Creates an asset item in preparation of creating a <see cref="CadTransaction"/>.</summary>
    /// <param name="assetsLayer">The assets layer of the parent scene.</param>
    public AssetSceneItem(AssetsLayer assetsLayer, AssetSourceType source, Guid variantId, string name) : base(assetsLayer.Scene)
    {
        // AssetsLayer must be assigned before VariantId, because setting VariantId builds the
        // render key, and that reads the layer's paper model mode and filter. Source is assigned
        // before VariantId so the keys built at that point use the right source.
        AssetsLayer = assetsLayer;
        Source = source;
        VariantId = variantId;
        Name = name;
    }

    /// <summary>Creates a placed asset item from a <see cref="CadTransaction"/>.</summary>
    /// <param name="assetsLayer">The assets layer of the parent scene.</param>
    /// <param name="id">The id of this asset in the FWS.</param>
    /// <param name="instance">The FWS asset instance.</param>
    /// <param name="asset">The CAD asset.</param>
    public AssetSceneItem(AssetsLayer assetsLayer, FlatWorldContentInstanceId id, FlatWorldContentInstance instance, ExportedAsset asset)
        : this(assetsLayer, asset.Source, asset.Id, $"Asset Variant {asset.Id}")
    {
        // Read-only state comes only from the CAD instance here.
        _isCadReadOnly = instance.IsReadonly;
        // NoGroup is mapped to null, which makes IsEditedElsewhere false for ungrouped assets.
        Group = instance.Group == FlatWorldAssetGroupId.NoGroup ? null : instance.Group;
        CadId = id;
        // Setting the persistent id rebuilds the render key, so the paper model filter sees the
        // CAD id.
        PersistentId = new CadPersistentId(instance.PersistentId);
        LocalTransform = instance.Transformation.ToFloatMat4();
        // Customizations that fail to deserialize to a value fall back to the default struct
        // instead of null.
        Customizations = PlacedAssetCustomizations.Deserialize(instance.AssetParametricOptionsData) ?? default;
    }

    #endregion

    #region Revert

    /// <summary>Creates a checkpoint that can be used to later restore this <see cref="AssetSceneItem"/> to this particular state.</summary>
    public Checkpoint CreateCheckpoint()
    {
        // Captures only the four editable properties; CAD ids and group are not part of a
        // checkpoint.
        return new Checkpoint
        {
            VariantId = VariantId,
            Customizations = Customizations,
            LocalTransform = LocalTransform,
            DisplayMode = DisplayMode,
        };
    }

    /// <summary>
    /// Immutable snapshot used by RestoreCheckpoint; a default instance is rejected there.
    /// </summary>
    public readonly struct Checkpoint
    {
        public Guid VariantId { get; init; }
        public mat4 LocalTransform { get; init; }
        public AssetDisplayMode DisplayMode { get; init; }
        public PlacedAssetCustomizations Customizations { get; init; }

        /// <summary>
        /// The stored transform is local, so the world transform is composed with the parent's, for
        /// example a null parent yields just LocalTransform.
        /// </summary>
        public mat4 GetWorldTransform(SceneItem? parent)
        {
            return (parent?.WorldTransform ?? mat4.Identity) * LocalTransform;
        }
    }

    /// <summary>
    /// Tries to restore the state of this <see cref="AssetSceneItem"/> to a previously created checkpoint.
    /// </summary>
    /// <remarks>
    /// Restoring a checkpoint for an asset that has been removed is unsupported and results in undefined behavior.
    /// </remarks>
    public void RestoreCheckpoint(Checkpoint checkpoint)
    {
        // A default Checkpoint has an empty variant id and a zero matrix, so either value marks a
        // checkpoint that was never created from an item.
        if (checkpoint.VariantId == default || checkpoint.LocalTransform == default)
            throw new ArgumentException("Invalid checkpoint", nameof(checkpoint));

        // The four assignments below each raise change notifications; the batch groups them until
        // the scope is disposed at the end of the method.
        using var _ = Scene.BeginBatchUpdate();

        VariantId = checkpoint.VariantId;
        Customizations = checkpoint.Customizations;
        LocalTransform = checkpoint.LocalTransform;
        DisplayMode = checkpoint.DisplayMode;
    }

    #endregion

    #region Property Handling

    /// <summary>
    /// Adds this item to or removes it from one of the layer's collections. With a null collection,
    /// removing is a no-op and adding throws, for example with the message "Cannot Select an asset
    /// while AssetLayer.SelectedAssets is null." for the selection.
    /// </summary>
    private void SetCollectionState(AssetsLayerSelection? collection, bool include, string verb)
    {
        if (collection is null)
        {
            // noop if not in collection
            if (include)
                throw new InvalidOperationException($"Cannot {verb} an asset while AssetLayer.{verb}edAssets is null.");
            return;
        }

        if (include)
            collection.Add(this);
        else
            collection.Remove(this);
    }

    /// <summary>
    /// Lets the assets layer set the world transform directly, for example during interactive
    /// moves.
    /// </summary>
    internal void SetWorldTransform(mat4 transform)
    {
        WorldTransform = transform;
    }

    internal void OnEffectChanged() => OnPropertyChanged(nameof(Effect));
    internal void OnIsInteractiveChanged() => OnPropertyChanged(nameof(IsInteractive));

    /// <summary>
    /// IsReadOnly and Effect both depend on IsEditedElsewhere, so all three are raised together
    /// when the layer changes its edited groups or pending changes.
    /// </summary>
    internal void OnIsEditedElsewhereChanged()
    {
        OnPropertyChanged(nameof(IsEditedElsewhere));
        OnPropertyChanged(nameof(IsReadOnly));
        OnEffectChanged();
    }
    
    /// <summary>
    /// Hands the final transform to the layer, tagged as a renderer edit, before the base class
    /// completes the transformation.
    /// </summary>
    protected override void OnPlaceholderTransformationCompleted(mat4 initialTransform, mat4 finalTransform)
    {
        AssetsLayer.InteractiveAssetTransform(this, finalTransform, AssetsLayer.EditSource.Renderer);
        base.OnPlaceholderTransformationCompleted(initialTransform, finalTransform);
    }

    /// <summary>
    /// The base notification runs first. The nested raises for RenderModelKey and
    /// AdditionalModelKeys re-enter this method but match neither branch, so they do not recurse
    /// further.
    /// </summary>
    protected override void OnPropertyChanged([CallerMemberName] string propertyName = "")
    {
        base.OnPropertyChanged(propertyName);

        if (propertyName is nameof(VariantId) or nameof(PersistentId) or nameof(Source) or nameof(Customizations))
        {
            // Record equality lets a key with the same variant, source, customizations and paper
            // flag compare equal to an earlier one, while a change in any of them yields a
            // different key.
            CurrentRenderModelKey = CreateRenderModelKey();
            _bothModelKeys[0] = CurrentRenderModelKey;
            OnPropertyChanged(nameof(RenderModelKey));
            OnPropertyChanged(nameof(AdditionalModelKeys));
        }

        if (propertyName is nameof(VariantId))
        {
            // Built from the current VariantId and Source; Source is get-only, so only a variant
            // change can alter this key.
            _bothModelKeys[1] = new PlaceholderKey(VariantId, Source);
            OnPropertyChanged(nameof(AdditionalModelKeys));
        }
    }

    #endregion

    #region Events

    /// <summary>
    /// Mouse interaction is handled by the assets layer, which receives this item as the target.
    /// </summary>
    protected override void OnRendererMouseInteraction(EntityInteractionEventKind change, EltadorAPI.EntityMouseInteractionParams interactionParams)
    {
        AssetsLayer.OnAssetMouseInteraction(this, change, interactionParams);
    }

    /// <inheritdoc />
    protected override void OnRendererDragBoundsUpdate(bool selected)
    {
        // Read-only items ignore drag bounds, so they never show the drag-select highlight.
        if (IsReadOnly)
            return;

        IsInActiveDragSelect = selected;
        
        OnEffectChanged();
    }
    
    #endregion

    #region Model Generation

    /// <summary>
    /// Virtual so that subclasses can change which assets stay visible in paper model mode; by
    /// default the layer decides from the asset key and persistent id.
    /// </summary>
    protected virtual bool PassesPaperModelFilter()
    {
        return AssetsLayer.PassesPaperModelFilter(CreateAssetModelKey(), PersistentId);
    }

    private RenderModelKey CreateRenderModelKey()
    {
        return new RenderModelKey(CreateAssetModelKey(), IsPaperModelEnabled);
    }

    /// <summary>
    /// Only Enmod keys carry serialized customizations, so customizations split the model cache for
    /// Enmod assets but not for Rad assets. Any other source throws.
    /// </summary>
    private AssetModelKey CreateAssetModelKey() => Source switch
    {
        AssetSourceType.Enmod => new AssetModelKey(VariantId, Source, Customizations.Serialized),
        AssetSourceType.Rad => new AssetModelKey(VariantId, Source, null),
        _ => throw new NotImplementedException(),
    };

    /// <summary>
    /// Only the paper flag in the render key changes; `with` makes a new record that goes into slot
    /// 0 through the setter.
    /// </summary>
    void IPaperModelItem.OnPaperModelGlobalStateChanged(PaperModelMode mode)
    {
        // this item has no model so we only need to update the key and rely on the caching layer
        bool paperModelEnabled = IsPaperModelEnabled;
        if (paperModelEnabled != CurrentRenderModelKey.PaperModel)
        {
            CurrentRenderModelKey = CurrentRenderModelKey with { PaperModel = paperModelEnabled };
            // ModelKey equals the render key only in Full display mode, so a ModelKey change is
            // raised only then; placeholder modes are unaffected by the paper flag.
            if (Equals(ModelKey, CurrentRenderModelKey))
                OnPropertyChanged(nameof(ModelKey));
        }
    }

    /// <summary>
    /// The key type chooses the model: render keys give the full variant model, and placeholder
    /// keys give the placeholder with batched remote queries.
    /// </summary>
    protected override async Task<Model> GenerateModelAsync(object modelKey, CancellationToken cancellationToken = default)
    {
        switch (modelKey)
        {
            case RenderModelKey renderModelKey:
                return await GenerateVariantRenderModelAsync(renderModelKey, AssetsLayer, cancellationToken).ConfigureAwait(false);
            case PlaceholderKey placeholderKey:
                return await GeneratePlaceholderModelAsync(placeholderKey, AssetsLayer, true, cancellationToken).ConfigureAwait(false);
            default:
                throw new ArgumentException("Unsupported model key", nameof(modelKey));
        }
    }

    /// <summary>
    /// Static, so the result depends only on the key and the layer, which lets models be shared by
    /// key. Single throws unless exactly one variant in the package has the key's id.
    /// </summary>
    private static async Task<RenderModel> GenerateVariantRenderModelAsync(RenderModelKey renderModelKey, AssetsLayer assetsLayer, CancellationToken cancellationToken)
    {
        var assetPackage = await assetsLayer.GetAssetPackageAsync(renderModelKey.AssetModelKey.VariantId, renderModelKey.AssetModelKey.Source, cancellationToken);
        var assetVariant = assetPackage.AssetDefinition.Variants.Single(v => v.Id == renderModelKey.AssetModelKey.VariantId);
        var meshes = new List<RenderMesh>();

        // Indices are shorts because the pair (mesh, submesh) is the key into SubmeshMaterials.
        for (short meshIndex = 0; meshIndex < assetVariant.Meshes.Length; ++meshIndex)
        {
            var assetMesh = assetVariant.Meshes[meshIndex];

            // some assets contain meshes without submeshes, Revit appears to generate these sometimes, and they then lead to weird rendering states
            // (they probably appear because some family is not configured to include data or something)
            // skip these meshes, they do not render anything in Revit anyway :shrug:
            if (assetMesh.SubMeshes.Length == 0)
                continue;

            var submeshes = new List<RenderSubmesh>();

            for (short submeshIndex = 0; submeshIndex < assetMesh.SubMeshes.Length; ++submeshIndex)
            {
                (short, short) submeshKey = (meshIndex, submeshIndex);
                // The key's serialized options are deserialized again for each submesh; when a
                // submesh has no entry, materialCustomization keeps its default value.
                var customization = PlacedAssetCustomizations.Deserialize(renderModelKey.AssetModelKey.ParametricOptions)
                    .GetValueOrDefault();
                customization.SubmeshMaterials.TryGetValue(submeshKey, out var materialCustomization);
                var assetSubmesh = assetMesh.SubMeshes[submeshIndex];
                // Normals and vertex colors are optional and become empty arrays when the submesh
                // has no buffer for them.
                var vertices = assetPackage.GetBufferData<vec3>(assetSubmesh.VerticesBufferViewIndex);
                var indices = assetPackage.GetBufferData<int>(assetSubmesh.IndicesBufferViewIndex);
                var normals = assetSubmesh.NormalsBufferViewIndex is { } ni ? assetPackage.GetBufferData<vec3>(ni) : Array.Empty<vec3>();
                var vertexColors = assetSubmesh.VertexColorsBufferViewIndex is { } vi ? assetPackage.GetBufferData<vec4>(vi) : Array.Empty<vec4>();
                // The material request includes the paper flag, so switching paper mode through
                // the key can produce different materials for the same submesh.
                var material = await assetsLayer.GetAssetMaterialAsync(renderModelKey.AssetModelKey.Source, assetPackage, renderModelKey.PaperModel, assetSubmesh.MaterialIndex, materialCustomization, cancellationToken);
                IEnumerable<vec2> uvs;

                // Texture coordinates may be stored as vec2 or vec3; vec3 data goes through an
                // explicit cast to vec2, and any other element type throws.
                if (assetSubmesh.TextureCoordinatesBufferViewIndex is { } uvi)
                {
                    var data = assetPackage.GetBufferData(uvi);
                    switch (data)
                    {
                        case vec2[] uvData:
                            uvs = uvData;
                            break;
                        case vec3[] uvData:
                            uvs = uvData.Select(v => (vec2)v);
                            break;
                        default:
                            throw new NotImplementedException();
                    }
                }
                else
                {
                    // Without stored UVs, a zero-filled array the length of the vertex buffer is
                    // used, so every vertex still has one UV.
                    uvs = new vec2[vertices.Length];
                }

                submeshes.Add(new RenderSubmesh
                {
                    Vertices = vertices.ToImmutableArray(),
                    Indices = indices.ToImmutableArray(),
                    Normals = normals.ToImmutableArray(),
                    UVs = uvs.ToArray().ToImmutableArray(),
                    VertexColors = vertexColors.ToImmutableArray(),
                    Material = material
                });
            }

            // The mesh keeps its own transform and LOD range, taken from the minimum and maximum
            // of its LOD levels.
            meshes.Add(
                new RenderMesh
                {
                    LodRange = GetLodRange(assetMesh.LodLevels),
                    Transform = assetMesh.Transformation.ToMat4(),
                    Submeshes = submeshes.ToImmutableArray()
                });
        }

        // Reached with an empty list when every mesh had no submeshes or the variant has no
        // meshes.
        if (meshes.Count == 0)
            throw new SceneModelException($"\"{assetVariant.Name}\" ({assetVariant.Id}) does not contain any mesh data.");

        // A variant's placeholder mesh also serves as a custom physics shape; without one, physics
        // uses a bounding box.
        PhysicsMesh? physicsMesh = null;
        if (assetVariant.PlaceholderMesh is { } placeholderMesh)
        {
            var vertices = assetPackage.GetBufferData<vec3>(placeholderMesh.VerticesBufferViewIndex);
            var indices = assetPackage.GetBufferData<int>(placeholderMesh.IndicesBufferViewIndex);

            physicsMesh = new PhysicsMesh
            {
                Vertices = vertices.ToImmutableArray(),
                Indices = indices.ToImmutableArray()
            };
        }

        // Assets that the layer marks for aggressive LOD are classed as vegetation, and all others
        // as furniture.
        bool isVegetation = assetsLayer.NeedsAggressiveLod(renderModelKey.AssetModelKey.VariantId, renderModelKey.AssetModelKey.Source);
        return new RenderModel
        {
            FamilyClass = isVegetation ? FamilyClass.Vegetation : FamilyClass.Furniture,
            Meshes = meshes.ToImmutableArray(),
            PhysicsMesh = physicsMesh,
            PhysModelType = physicsMesh is not null ? PhysModelType.CustomShape : PhysModelType.BoundingBox,
            Transform = assetVariant.Transformation.ToMat4()
        };
    }

    /// <summary>
    /// Prefers the cached outline from static data. Any exception in that path falls back to
    /// loading the full package and building a bounding box from the variant's vertices.
    /// </summary>
    private async Task<PlaceholderModel> GeneratePlaceholderModelAsync(PlaceholderKey placeholderKey, AssetsLayer assetsLayer, bool batchRemoteQueries, CancellationToken cancellationToken)
    {
        try
        {
            var staticData = await assetsLayer.GetStaticDataAsync(placeholderKey.VariantId, placeholderKey.Source, batchRemoteQueries, cancellationToken).ConfigureAwait(false);
            var outline = await staticData.GetOutlineAsync(placeholderKey.VariantId).ConfigureAwait(false);
            return new PlaceholderModel
            {
                Meshes = ImmutableCollectionsMarshal.AsImmutableArray(new[]
                {
                    new PlaceholderMesh
                    {
                        Vertices = outline.Points.ToArray().ToImmutableArray(),
                        Indices = outline.TriangleIndices.ToArray().ToImmutableArray()
                    }
                })
            };
        } catch
        {
            // no outline in cache
            var assetPackage = await assetsLayer.GetAssetPackageAsync(placeholderKey.VariantId, placeholderKey.Source, cancellationToken).ConfigureAwait(false);
            var variant = assetPackage.AssetDefinition.Variants.Single(v => v.Id == placeholderKey.VariantId);
            return CreateBoundingBoxModel(assetPackage, variant);
        }
    }

    /// <summary>Gets the placeholder model for an <see cref="AssetSceneItem"/>.</summary>
    public static async Task<PlaceholderModel> GeneratePlaceholderModelAsync(AssetSceneItem item, CancellationToken cancellationToken = default)
    {
        // The key is read before the call so it can be reported in the wrapping exception, which
        // also names this item as the affected item.
        var key = item.PlaceholderModelKey;
        try
        {
            return await item.GeneratePlaceholderModelAsync(key, item.AssetsLayer, false, cancellationToken);
        }
        catch (Exception e)
        {
            throw new Scene.ModelGenerationException(key, new VisualSceneItem[] { item }, e);
        }
    }

    #endregion

    #region Static Helpers

        /// <summary>
        /// Returns the smallest and largest LOD level, for example [2, 0, 1] gives (0, 2), and null
        /// or empty input gives null.
        /// </summary>
        private static (uint, uint)? GetLodRange(int[]? lodLevels)
        {
            if (lodLevels is { Length: > 0 })
                return ((uint)lodLevels.Min(), (uint)lodLevels.Max());

            return null;
        }

        /// <summary>
        /// Builds an axis-aligned box from the minimum and maximum coordinates of all vertices over
        /// every submesh of the variant.
        /// </summary>
        private static PlaceholderModel CreateBoundingBoxModel(AssetPackage assetPackage, AssetVariant assetVariant)
        {
            var min = vec3.PositiveInfinity;
            var max = vec3.NegativeInfinity;

            foreach (var submesh in assetVariant.Meshes.SelectMany(m => m.SubMeshes))
            {
                var vertices = assetPackage.GetBufferData<vec3>(submesh.VerticesBufferViewIndex);
                min.x = MathF.Min(min.x, vertices.Min(v => v.x));
                min.y = MathF.Min(min.y, vertices.Min(v => v.y));
                min.z = MathF.Min(min.z, vertices.Min(v => v.z));
                max.x = MathF.Max(max.x, vertices.Max(v => v.x));
                max.y = MathF.Max(max.y, vertices.Max(v => v.y));
                max.z = MathF.Max(max.z, vertices.Max(v => v.z));
            }

            return new PlaceholderModel
            {
                Meshes = ImmutableCollectionsMarshal.AsImmutableArray(new[]
                {
                    new PlaceholderMesh
                    {
                        // Corners 0 to 3 lie at min.y and corners 4 to 7 at max.y; each group runs
                        // (min x, min z), (max x, min z), (max x, max z), (min x, max z). The 36
                        // indices below form two triangles per face.
                        Vertices = ImmutableCollectionsMarshal.AsImmutableArray(new vec3[]
                        {
                            new vec3(min.x, min.y, min.z),
                            new vec3(max.x, min.y, min.z),
                            new vec3(max.x, min.y, max.z),
                            new vec3(min.x, min.y, max.z),
                            new vec3(min.x, max.y, min.z),
                            new vec3(max.x, max.y, min.z),
                            new vec3(max.x, max.y, max.z),
                            new vec3(min.x, max.y, max.z)
                        }),
                        Indices = ImmutableCollectionsMarshal.AsImmutableArray(new int[]
                        {
                            7, 6, 4, 6, 5, 4, // top
                            7, 4, 3, 4, 0, 3, // left - Eltador faceDrawingOrder is inverted compared to what it should be...
                            6, 7, 2, 7, 3, 2, // front - Eltador faceDrawingOrder is inverted compared to what it should be...
                            5, 6, 1, 6, 2, 1, // right
                            4, 5, 0, 5, 1, 0, // back
                            3, 0, 2, 2, 0, 1 // bottom
                        })
                    }
                })
            };
        }
    
    #endregion
    
    #region Record keys

    /// <summary>
    /// Records give value equality, which the Equals check in OnPaperModelGlobalStateChanged and
    /// any cache keyed by these objects rely on.
    /// </summary>
    public record RenderModelKey(AssetModelKey AssetModelKey, bool PaperModel);
    public record PlaceholderKey(Guid VariantId, AssetSourceType Source);

    #endregion
}
