/*
 * Holds the site context content of a scene: terrain, streets, buildings, landmarks and
 * placeholder items, all kept as children of this scene item. Loading builds one shared material
 * table, then streets, then buildings linked to their street's builder, then completes each
 * street, and only then swaps out the old children. Two SiteContextSelection collections, selected
 * and hovered, are watched for changes, and each change asks the affected visual items to refresh
 * their effects inside one scene batch. Visibility changes are queued as a chain of tasks so they
 * apply one after another. Editing mode puts hidden visual items back into the child collection so
 * they can be picked.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Eltador.ExtensionMethods;
using Eltador.RendererApi;
using Eltador.SceneModel;
using Eltador.SiteContext;
using Eltador.SiteContext.DataTypes;
using Eltador.SiteContext.OpenStreetMap;
using Eltador.ViewModels.PaperModel;
using GlmSharp;

namespace Eltador.ViewModels.SiteContext;

public class SiteContextLayer : SceneItem
{
    private readonly ISiteContextStorage _siteContextStorage;
    private readonly IEltadorKeyboard _eltadorKeyboard;
    private readonly PaperModelMaterialProvider _paperModelMaterialProvider;
    private readonly ILogger _logger;

    private TerrainItem? _terrain;
    private bool _isEditingEnabled;
    private bool _isTransformationToolActive;
    private SiteContextSelection? _selectedItems;
    private SiteContextSelection? _hoveredItems;

    /// <summary>
    /// Upper-left 3x3 has columns X, -Z and Y, so a point (1, 2, 3) maps to (1, 3, -2): the Y and Z
    /// axes swap and one sign flips. Clear resets WorldTransform to this matrix.
    /// </summary>
    public static readonly mat4 SiteContextIdentityMatrix = new(
        new mat3(vec3.UnitX, -vec3.UnitZ, vec3.UnitY));

    public SiteContextLayer(
        EltadorScene scene,
        ISiteContextStorage siteContextStorage,
        IEltadorKeyboard eltadorKeyboard,
        ISiteContextTheme siteContextTheme,
        PaperModelMaterialProvider paperModelMaterialProvider,
        ILogger logger)
        : base(scene)
    {
        // Also kept here, besides being passed to the base constructor, so the layer can call
        // scene services such as batching and intersection queries.
        Scene = scene;
        _siteContextStorage = siteContextStorage;
        _logger = logger;
        _eltadorKeyboard = eltadorKeyboard;
        _paperModelMaterialProvider = paperModelMaterialProvider;
        Theme = siteContextTheme;
    }

    public override string Name => "Site Context";

    public EltadorScene Scene { get; }
    /// <summary>
    /// Items and ItemsWriteable return the same child collection; only this class gets the writable
    /// view.
    /// </summary>
    public IReadOnlySceneItemCollection Items => GetOrCreateChildCollection();
    private SceneItemCollection ItemsWriteable => GetOrCreateChildCollection();

    /// <summary>
    /// Walks all descendants again on each enumeration, so it reflects placeholders added or
    /// removed since the last call.
    /// </summary>
    private IEnumerable<SiteContextPlaceholderItem> PlaceholderItems =>
        SceneItem.GetDescendants(this).OfType<SiteContextPlaceholderItem>();

    public mat4 WorldTransform
    {
        get => base.WorldTransform;
        set => base.WorldTransform = value;
    }

    public TerrainItem? Terrain
    {
        get => _terrain;
        private set => SetProperty(ref _terrain, value);
    }

    public event EventHandler<EventArgs>? TerrainEdited;
    public event EventHandler<EventArgs>? SiteContextChanged;

    private ImmutableArray<SiteContextVisualItem> _allVisualItems = ImmutableArray<SiteContextVisualItem>.Empty;
    private readonly Lock _visibilityUpdateLock = new();
    private Task _visibilityUpdate = Task.CompletedTask;

    public ISiteContextTheme Theme { get; }

    /// <summary>
    /// Only direct children are checked, and while editing is off, invisible visual items are not
    /// children, so they are not counted.
    /// </summary>
    public bool IsAnySiteContextElementVisible =>
        Items.OfType<SiteContextVisualItem>().Any(i => i.IsVisible) ||
        (Terrain?.IsVisible ?? false);

    public bool IsEditingEnabled
    {
        get => _isEditingEnabled;
        set
        {
            // The side effects run only when the stored value actually changes.
            if (SetProperty(ref _isEditingEnabled, value))
            {
                OnIsEditingEnabledChanged();
            }
        }
    }

    public bool IsTransformationToolActive
    {
        get => _isTransformationToolActive;
        set
        {
            if (!SetProperty(ref _isTransformationToolActive, value))
            {
                return;
            }

            using (Scene.BeginBatchUpdate())
            {
                Terrain?.OnIsTransformationToolActiveChanged(value);
                // ToList takes a snapshot, so the loop is not affected if Items changes while
                // items react.
                foreach (SiteContextVisualItem item in Items.OfType<SiteContextVisualItem>().ToList())
                {
                    item.OnIsTransformationToolActiveChanged(value);
                }
            }
        }
    }

    public event EventHandler<NotifyCollectionChangedEventArgs>? SelectedItemsChanged;

    public SiteContextSelection SelectedItems
    {
        // With no collection set, each read returns a new, unattached empty selection, so adding
        // to it raises no events and changes nothing.
        get => _selectedItems ?? new SiteContextSelection();
        set
        {
            // Assigning null detaches the old collection. This is done when editing is turned off.
            if (SetEffectCollection(ref _selectedItems, value))
            {
                using (Scene.BeginBatchUpdate())
                {
                    foreach (SiteContextVisualItem item in Items.OfType<SiteContextVisualItem>())
                    {
                        item.OnIsInteractiveChanged();
                    }
                }
            }
        }
    }

    public event EventHandler<NotifyCollectionChangedEventArgs>? HoveredItemsChanged;

    public SiteContextSelection HoveredItems
    {
        get => _hoveredItems ?? new SiteContextSelection();
        set => SetEffectCollection(ref _hoveredItems, value);
    }

    /// <summary>
    /// Returns false and does nothing when the same instance is assigned again. Otherwise it moves
    /// the CollectionChanged handler from the old collection to the new one, stores it, refreshes
    /// the effects on every visual child, and raises a Reset event for the matching property.
    /// </summary>
    private bool SetEffectCollection(
        ref SiteContextSelection? field,
        SiteContextSelection value,
        [CallerMemberName] string propertyName = "")
    {
        if (ReferenceEquals(field, value))
        {
            return false;
        }

        if (field != null)
        {
            field.CollectionChanged -= OnEffectsCollectionChanged;
        }

        SetProperty(ref field, value, propertyName);
        if (value != null)
        {
            value.CollectionChanged += OnEffectsCollectionChanged;
        }

        UpdateEffectsFor(field, Items.OfType<SiteContextVisualItem>());
        // The field is already updated, so the identity check in RaiseEffectCollectionChanged
        // finds the new collection. When value is null, the getters return fresh objects, nothing
        // matches, and no event is raised.
        RaiseEffectCollectionChanged(value, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));

        return true;
    }

    private void RaiseEffectCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Chooses which event to raise by comparing sender by reference with the current
        // collections, so events from a detached collection are dropped.
        if (ReferenceEquals(sender, SelectedItems))
        {
            SelectedItemsChanged?.Invoke(this, e);
        }
        else if (ReferenceEquals(sender, HoveredItems))
        {
            HoveredItemsChanged?.Invoke(this, e);
        }
    }

    private void UpdateEffectsFor(SiteContextSelection? owner, IEnumerable<SiteContextVisualItem> changed)
    {
        // Batching groups all item notifications into one scene update.
        using (Scene.BeginBatchUpdate())
        {
            foreach (SiteContextVisualItem item in changed)
            {
                item.OnEffectChanged();
            }
        }
    }

    private void OnEffectsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        RaiseEffectCollectionChanged(sender, e);

        SiteContextSelection? prev = sender as SiteContextSelection;
        // Reset carries no item lists, so every visual child is refreshed.
        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            UpdateEffectsFor(prev, Items.OfType<SiteContextVisualItem>());
            return;
        }

        // Only the items that were added or removed are refreshed, and both lists go into one
        // batch.
        IEnumerable<SiteContextVisualItem> changed = Enumerable.Empty<SiteContextVisualItem>();
        TerrainItem? terrain = null;
        if (e.NewItems != null)
        {
            // A terrain is looked up in the new items and then in the old items. The lookup in the
            // old items replaces the first result whenever OldItems is present.
            terrain = e.NewItems.OfType<TerrainItem>().FirstOrDefault();
            changed = changed.Concat(e.NewItems.OfType<SiteContextVisualItem>());
        }

        if (e.OldItems != null)
        {
            terrain = e.OldItems.OfType<TerrainItem>().FirstOrDefault();
            changed = changed.Concat(e.OldItems.OfType<SiteContextVisualItem>());
        }

        if (terrain != null)
        {
            UpdateEffectsForTerrain(terrain);
        }

        UpdateEffectsFor(prev, changed);
    }

    /// <summary>
    /// The terrain refreshes its own effect in a separate batch.
    /// </summary>
    private void UpdateEffectsForTerrain(TerrainItem terrain)
    {
        using (Scene.BeginBatchUpdate())
        {
            terrain.UpdateTerrainEffect();
        }
    }

    public SiteContextVisibility Visibility
    {
        get => _visibility;
        private set => SetProperty(ref _visibility, value);
    }
    private SiteContextVisibility _visibility = SiteContextVisibility.Empty;

    /// <summary>
    /// Stores the new value at once, then appends the item refresh to the previous update task, so
    /// updates run in the order they were requested. Under the lock, the equality check and the
    /// chaining happen as one step.
    /// </summary>
    public Task UpdateVisibilityAsync(SiteContextVisibility value)
    {
        using var _ = _visibilityUpdateLock.EnterScope();
        if (Visibility == value)
        {
            // An unchanged value returns a completed task, not the pending chain, so the caller
            // does not wait for earlier updates.
            return Task.CompletedTask;
        }

        Visibility = value;

        if (_visibilityUpdate != null)
        {
            // ContinueWith with an async lambda yields a Task<Task>. Unwrap makes the stored task
            // finish only when the inner work, including the terrain await, has finished.
            _visibilityUpdate = _visibilityUpdate.ContinueWith(async (_) =>
            {
                try
                {
                    using (Scene.BeginBatchUpdate())
                    {
                        foreach (SiteContextVisualItem item in Items.OfType<SiteContextVisualItem>())
                        {
                            item.OnVisibilityChanged();
                        }

                        await (Terrain?.OnVisbilityChangedAsync() ?? Task.CompletedTask);
                        // The native site family is shown exactly when IsNativeSiteHidden is
                        // false.
                        Scene.CadWorld.FamilyClassVisibility[FamilyClass.FAMILY_CLASS_SITECONTEXT] = !value.IsNativeSiteHidden;
                    }
                }
                catch (Exception e)
                {
                    _logger.LogException(e);
                }
            })
            .Unwrap();
        }

        return _visibilityUpdate;
    }

    public SiteContextVisualItem? MouseOverItem
    {
        get => _mouseOverItem;
        private set => SetProperty(ref _mouseOverItem, value);
    }
    private SiteContextVisualItem? _mouseOverItem;

    /// <summary>
    /// In paper model mode each material is replaced by the provider's paper counterpart; otherwise
    /// it is used unchanged.
    /// </summary>
    internal Material GetRenderMaterial(Material material, bool paperModel)
    {
        return paperModel
            ? _paperModelMaterialProvider.GetPaperModelMaterialFor(material)
            : material;
    }

    /// <summary>
    /// Turning editing on adds every visual item, including invisible ones, to the children so they
    /// can be hovered and selected. Turning it off removes only the invisible ones again.
    /// </summary>
    private void OnIsEditingEnabledChanged()
    {
        using (Scene.BeginBatchUpdate())
        {
            Terrain?.OnIsEditingEnabledChanged();
            Scene.IsInteractionEnabled = IsEditingEnabled;
            if (IsEditingEnabled)
            {
                ItemsWriteable.AddRange(_allVisualItems);
            }
            else
            {
                ItemsWriteable.RemoveRange(_allVisualItems.Where(i => !i.IsVisible));
            }

            // Selection and hover start fresh each time editing is turned on. When editing is off
            // they are null, so the getters hand out detached empty selections.
            SelectedItems = IsEditingEnabled ? new SiteContextSelection() : null;
            HoveredItems = IsEditingEnabled ? new SiteContextSelection() : null;
        }
    }

    internal void OnTerrainEdited()
    {
        TerrainEdited?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Clears the layer first, so a document without stored data ends up empty. Data stored without
    /// a configuration throws. Unlike Load and Clear, this method raises no SiteContextChanged
    /// event.
    /// </summary>
    public void LoadFromSceneDocument()
    {
        using (Scene.BeginBatchUpdate())
        {
            Terrain = null;
            ItemsWriteable.Clear();
            if (!_siteContextStorage.SiteContextData.UnsafeTryGetStoredData(Scene.Document, out SiteContextData siteContextData))
            {
                return;
            }

            if (!_siteContextStorage.SiteContextConfiguration.UnsafeTryGetStoredData(Scene.Document, out SiteContextConfiguration? siteContextConfiguration))
            {
                throw new SceneModelException("Site Context found, but could not load configuration data.");
            }

            LoadInternal(siteContextData, siteContextConfiguration);
        }
    }

    /// <summary>
    /// Loads, resets selection and hover, and raises SiteContextChanged only after the batch has
    /// closed.
    /// </summary>
    public void Load(SiteContextData siteContextData, SiteContextConfiguration siteContextConfiguration)
    {
        using (Scene.BeginBatchUpdate())
        {
            LoadInternal(siteContextData, siteContextConfiguration);
            SelectedItems = new SiteContextSelection();
            HoveredItems = new SiteContextSelection();
        }

        SiteContextChanged?.Invoke(this, EventArgs.Empty);
    }

    private void LoadInternal(
        SiteContextData siteContextData,
        SiteContextConfiguration siteContextConfiguration)
    {
        // Roof materials are left out. Materials of equal colour share one converted Material, and
        // the dictionary uses the same colour comparer, so a lookup with any material of that
        // colour finds it.
        ImmutableDictionary<SiteContextMaterial, Material> materials = siteContextData.Geometry
            .SelectMany(g => g.Meshes.Select(m => m.Material))
            .Where(m => m is not SiteContextRoofMaterial)
            .Distinct(MaterialColorComparer.Instance)
            .ToImmutableDictionary(m => m, ConvertMaterial, MaterialColorComparer.Instance);

        var items = new List<SceneItem>(siteContextData.Geometry.Length);

        TerrainItem? terrain = null;
        // A null ElevationData skips the terrain, because null == false is false. A null
        // TerrainSegments still passes, because null != 0 is true, and the terrain then gets an
        // empty segment array.
        if (siteContextData.ElevationData?.IsEmpty == false && siteContextData.TerrainSegments?.Length != 0)
        {
            // The builder is created only when it is first used. It gets the street metadata that
            // GetHiddenItems does not return, keyed as street entries.
            Lazy<SiteContextBuilder> siteContextBuilder = new(() =>
            {
                SiteContextImportParameters importParameters = siteContextConfiguration.ImportParameters;
                var streetMetaData = siteContextData.RawStreetData.Select(s => s.MetaData);
                var hiddenStreets = streetMetaData.Except(
                    SiteContextVisibilityEvaluator.GetHiddenItems(streetMetaData, siteContextConfiguration.Visibility));
                return new SiteContextBuilder(
                    siteContextData.ElevationData,
                    new Eltador.SiteContext.BoundingBox(
                        importParameters.AreaCenter,
                        importParameters.AreaSize,
                        importParameters.AreaRotation),
                    siteContextData.RawStreetData,
                    hiddenStreets.Select(m => new SiteContextMetaDataKey(m.Id, SiteContextMetaDataType.Street)));
            });

            terrain = new TerrainItem(
                this,
                siteContextData.TerrainSegments?.ToArray() ?? Array.Empty<SiteContextTerrainSegment>(),
                siteContextData.ElevationData,
                ConvertMaterial(new SiteContextGroundMaterial()),
                siteContextBuilder);

            items.Add(terrain);
        }

        var streetItems = new List<StreetItem.StreetBuilder>();
        // Fallback builder for buildings whose street is missing or unknown. It is not in
        // streetItems, so Complete is never called on it.
        var completeBuilder = new StreetItem.StreetBuilder(null, new List<BuildingItem>(), () => { });
        // Keyed by street name. With duplicate names the last street wins, and buildings naming it
        // attach to that street.
        var streetBuilders = new Dictionary<string, StreetItem.StreetBuilder>();
        // Shared by all LandmarkItem instances of one load, so indices are assigned across the
        // whole data set.
        var landmarkIndices = new Dictionary<LandmarkType, int>();

        // Process streets first as we need to ensure the streets list is populated to properly query streets later on
        foreach (SiteContext3dData geometry in siteContextData.Geometry.Where(g => g.MetaData is SiteContextStreetMetaData))
        {
            var streetMetaData = (SiteContextStreetMetaData)geometry.MetaData;
            var street = new StreetItem(
                this,
                streetMetaData,
                new SiteContextVisualItem.MeshData(
                    ImmutableCollectionsMarshal.AsImmutableArray(geometry.Meshes.ToArray()),
                    materials,
                    terrain),
                out StreetItem.StreetBuilder streetBuilder);
            items.Add(street);
            // Streets that return a default builder are neither completed nor found by buildings.
            if (streetBuilder != default)
            {
                streetItems.Add(streetBuilder);
                streetBuilders[streetMetaData.Name] = streetBuilder;
            }
        }

        foreach (SiteContext3dData geometry in siteContextData.Geometry)
        {
            switch (geometry.MetaData)
            {
                case SiteContextBuildingMetaData buildingMetaData:
                    {
                        if (string.IsNullOrEmpty(buildingMetaData.Street) ||
                            !streetBuilders.TryGetValue(buildingMetaData.Street, out StreetItem.StreetBuilder streetBuilder))
                        {
                            // A copy of the metadata with Street cleared, so the building records
                            // no street name that is not valid.
                            buildingMetaData = buildingMetaData with
                            {
                                Street = null
                            };
                            streetBuilder = completeBuilder;
                        }

                        items.Add(new BuildingItem(
                                      this,
                                      streetBuilder,
                                      buildingMetaData,
                                      new SiteContextVisualItem.MeshData(
                                          ImmutableCollectionsMarshal.AsImmutableArray(geometry.Meshes.ToArray()),
                                          materials,
                                          terrain)
                                  ));
                        break;
                    }
                case SiteContextLandmarkMetaData landmarkMetaData:
                    items.Add(new LandmarkItem(
                                  this,
                                  landmarkMetaData,
                                  new SiteContextVisualItem.MeshData(
                                      ImmutableCollectionsMarshal.AsImmutableArray(geometry.Meshes.ToArray()),
                                      materials,
                                      terrain),
                                  landmarkIndices));
                    break;
                case SiteContextStreetMetaData:
                    break; // Handled in separate loop
                case SiteContextElevationMetaData:
                    break; // Handled in the terrain data
                default:
                    _logger.LogError($"Unrecognised site context data: {geometry.MetaData}");
                    break;
            }
        }

        // Each street is completed only after every building has been attached to its builder.
        foreach (StreetItem.StreetBuilder streetBuilder in streetItems)
        {
            streetBuilder.Complete();
        }

        // Old content is removed only after the new items are built, so an exception above leaves
        // the previous children in place.
        Terrain = null;
        ItemsWriteable.Clear();
        Visibility = siteContextConfiguration.Visibility;
        WorldTransform = siteContextConfiguration.Transformation;
        Scene.CadWorld.FamilyClassVisibility[FamilyClass.FAMILY_CLASS_SITECONTEXT] = !Visibility.IsNativeSiteHidden;

        // Keeps every visual item, hidden ones included, so editing mode can add them back later.
        _allVisualItems = ImmutableCollectionsMarshal.AsImmutableArray(items.OfType<SiteContextVisualItem>().ToArray());
        if (IsEditingEnabled)
        {
            ItemsWriteable.AddRange(items);
        }
        else
        {
            // Invisible visual items are left out. The terrain and any other item types are always
            // added. IsVisible is read after Visibility and the transform have been set.
            ItemsWriteable.AddRange(
                items.Except(_allVisualItems.Where(i => !i.IsVisible)));
        }

        if (terrain != null)
        {
            // The terrain is rebuilt only when the configuration says it is not synchronised and
            // there is street data to fit.
            if (!siteContextConfiguration.TerrainSynchronised && siteContextData.RawStreetData.Length != 0)
            {
                // Note: Update terrain after all other items are added so that they are properly
                // taken into account for spline height calculations.
                terrain.UpdateTerrain(true);
            }

            // Terrain is published last, after the items and any rebuild are complete.
            Terrain = terrain;
        }
    }

    /// <summary>
    /// Copies the material colour as normalised channels into the diffuse colour, puts alpha into
    /// opacity and sets roughness to 1. The material type becomes the name.
    /// </summary>
    private static Material ConvertMaterial(SiteContextMaterial siteContextMaterial)
    {
        (float alpha, float red, float green, float blue) = MaterialColorComparer.ColorOf(siteContextMaterial)
            .ToNormalisedValues();
        var material = new Material { Name = siteContextMaterial.MaterialType };

        MaterialParameter materialData = MaterialParameter.Default;
        materialData.diffuseColorR = red;
        materialData.diffuseColorG = green;
        materialData.diffuseColorB = blue;
        materialData.opacity = alpha;
        materialData.roughness = 1f;

        material.MaterialData = materialData;
        return material;
    }

    /// <summary>
    /// Asks the scene for intersections among all visible descendants, then keeps only buildings
    /// and landmarks. After ConfigureAwait(false) the filtering may run off the caller's context.
    /// </summary>
    public async Task<IEnumerable<SiteContextVisualItem>> FindOverlappingItemsAsync(
        CancellationToken cancellationToken = default)
    {
        return (await Scene.QueryIntersectionsAsync(
            SceneItem.GetDescendants(this).OfType<VisualSceneItem>().Where(i => i.IsVisible),
            cancellationToken).ConfigureAwait(false))
            .Where(i => i is BuildingItem or LandmarkItem)
            .Cast<SiteContextVisualItem>();
    }

    /// <summary>
    /// Unlike loading, this shows the native site again and resets the transform to the identity
    /// axis swap, then raises SiteContextChanged outside the batch.
    /// </summary>
    public void Clear()
    {
        using (Scene.BeginBatchUpdate())
        {
            Terrain = null;
            ItemsWriteable.Clear();
            _allVisualItems = ImmutableArray<SiteContextVisualItem>.Empty;
            Scene.CadWorld.FamilyClassVisibility[FamilyClass.FAMILY_CLASS_SITECONTEXT] = true;
            WorldTransform = SiteContextIdentityMatrix;
        }

        SiteContextChanged?.Invoke(this, EventArgs.Empty);
    }

    internal void OnItemMouseInteraction(
        SiteContextVisualItem item,
        EntityInteractionEventKind change,
        EltadorAPI.EntityMouseInteractionParams interactionParams)
    {
        switch (change)
        {
            // The null guards always pass, because the getters never return null. Without a
            // collection set, hover changes go to a throwaway selection.
            case EntityInteractionEventKind.ENTITY_INTERACTION_EVENT_KIND_HOVER_START
            when HoveredItems != null:
                HoveredItems.Add(item);
                break;
            case EntityInteractionEventKind.ENTITY_INTERACTION_EVENT_KIND_HOVER_END
            when HoveredItems != null:
                HoveredItems.Remove(item);
                break;
            // Handles left and right clicks. A right click on an item that is already selected is
            // ignored, so the existing selection stays as it is.
            case EntityInteractionEventKind.ENTITY_INTERACTION_EVENT_KIND_ACTION_START
                when !(interactionParams.ClickedMouseButtons ==
                           EltadorAPI.EntityMouseInteractionMouseButton.ENTITY_MOUSE_INTERACTION_MOUSE_BUTTON_RIGHT &&
                       SelectedItems?.Contains(item) == true) &&
                     SelectedItems != null &&
                     interactionParams.ClickedMouseButtons is
                         EltadorAPI.EntityMouseInteractionMouseButton.ENTITY_MOUSE_INTERACTION_MOUSE_BUTTON_LEFT or
                         EltadorAPI.EntityMouseInteractionMouseButton.ENTITY_MOUSE_INTERACTION_MOUSE_BUTTON_RIGHT:
                if (_eltadorKeyboard.IsCtrlPressed || _eltadorKeyboard.IsShiftPressed)
                {
                    if (SelectedItems.Remove(item))
                    {
                        break;
                    }

                    SelectedItems.Add(item);
                    break;
                }

                // Clicking the only selected item again clears the selection. Any other plain
                // click selects just this item.
                if (SelectedItems is { Count: 1, LastSelected: { } lastItem } &&
                    ReferenceEquals(lastItem, item))
                {
                    SelectedItems.Clear();
                    break;
                }

                SelectedItems.SelectOnly(item);
                break;
            case EntityInteractionEventKind.ENTITY_INTERACTION_EVENT_KIND_HOVER_MOVE:
                MouseOverItem = item;
                break;
            case EntityInteractionEventKind.ENTITY_INTERACTION_EVENT_KIND_HOVER_MOVE_LEAVE:
                // Cleared only when the item that leaves is the current one, so a late leave from
                // an earlier item does not wipe out a newer hover.
                if (ReferenceEquals(MouseOverItem, item))
                {
                    MouseOverItem = null;
                }
                break;
        }
    }

    /// <summary>
    /// Takes a snapshot of the placeholders that exist now. Placeholders added later are not part
    /// of the group translation.
    /// </summary>
    public void EnterPlaceholderGroupTransformation()
    {
        Scene.GroupTranslationState = new GroupTranslationState(
            ImmutableCollectionsMarshal.AsImmutableArray(PlaceholderItems.ToArray<VisualSceneItem>()));
    }

    public void LeavePlaceholderGroupTransformation()
    {
        Scene.GroupTranslationState = null;
    }

    /// <summary>
    /// Placeholders become direct children and are then found through PlaceholderItems.
    /// </summary>
    internal void AddPlaceholder(SiteContextPlaceholderItem item)
    {
        ItemsWriteable.Add(item);
    }

    internal void RemovePlaceholder(SiteContextPlaceholderItem item)
    {
        ItemsWriteable.Remove(item);
    }

    /// <summary>
    /// Every placeholder gets the same world transform, in one scene batch.
    /// </summary>
    internal void UpdateSiteContextPlaceholderTransformation(mat4 transformation)
    {
        using (Scene.BeginBatchUpdate())
        {
            foreach (SiteContextPlaceholderItem child in PlaceholderItems)
            {
                child.WorldTransform = transformation;
            }
        }
    }

    /// <summary>
    /// The bounding box covers all placeholder descendants together, as the scene computes it.
    /// </summary>
    public async Task<RendererApi.BoundingBox> GetPlaceHolderGroupBoundingBoxAsync()
    {
        return await Scene.GetBoundingBoxAsync(PlaceholderItems);
    }
}
