using System.Collections.Immutable;
using System.Globalization;
using Autofac;
using Eltador.Localization;
using Eltador.SiteContext;
using Eltador.SiteContext.DataTypes;

namespace Eltador.ViewModels.SiteContext;

/// <summary>
/// Represents a street.
/// </summary>
public class StreetItem : SiteContextVisualItem
{
  /// <summary>
  /// The display name of this street and a culture code that was used to calculate the value.
  /// </summary>
  private (CultureInfo Culture, string?) _displayName;

  /// <summary>
  /// Gets the internal name of the street.
  /// </summary>
  /// <value>
  /// The street's internal name.
  /// </value>
  public override string Name { get; }

  /// <summary>
  /// The buildings of this street.
  /// </summary>
  public ImmutableHashSet<BuildingItem> Buildings => _buildings ?? throw new InvalidOperationException("Site Context is still being loaded.");

  /// <summary>
  /// The street's metadata.
  /// </summary>
  public SiteContextStreetMetaData MetaData { get; }

  /// <summary>
  /// A hash set of items that make up this street.
  /// It differs from <see cref="Buildings"/> in that it does not initially exist.
  /// During loading, new buildings in this street are added via a <see cref="StreetBuilder"/>.
  /// Only after loading the final immutable set is assigned to <see cref="Buildings"/>.
  /// </summary>
  private ImmutableHashSet<BuildingItem>? _buildings;

  /// <summary>
  /// Initializes a new instance of the <see cref="StreetItem"/> class.
  /// </summary>
  /// <param name="layer">The layer on which this street is placed.</param>
  /// <param name="metaData">The site context street metadata of this street.</param>
  /// <param name="meshData">The terrain data to use of the site context street.</param>
  /// <param name="streetBuilder">An instance of <see cref="StreetBuilder"/>.</param>
  public StreetItem(
      SiteContextLayer layer,
      SiteContextStreetMetaData metaData,
      MeshData meshData,
      out StreetBuilder streetBuilder)
      : base(layer, metaData, meshData)
  {
    MetaData = metaData;
    var streetBuildings = new List<BuildingItem>();

    // The invariant culture name serves as the internal name; the localized one is resolved later
    // in GetDisplayName.
    if (SiteContextPanelViewModel.TryGetDisplayName(metaData, CultureInfo.InvariantCulture, out var streetName))
    {
      Name = streetName!;
      streetBuilder = new StreetBuilder(this, streetBuildings, BuildRunner);
    }
    else
    {
      Name = "Unnamed Street";
      // An unnamed street gets a default builder whose Street, Buildings and Complete are null, so
      // callers must not add buildings or invoke Complete for it.
      streetBuilder = default;
      // With no builder to complete it, the empty set is assigned here so Buildings does not throw
      // for unnamed streets.
      _buildings = ImmutableHashSet.Create<BuildingItem>();
    }

    return;

    void BuildRunner()
    {
      // The set is copied from the builder's list only when Complete is invoked; until then
      // Buildings throws, and buildings added to the list afterwards are not reflected.
      _buildings = ImmutableHashSet.Create<BuildingItem>([..streetBuildings]);
    }
  }

  /// <inheritdoc />
  public override string GetDisplayName(CultureInfo culture)
  {
    // The cached name is reused only while the requested culture equals the cached one; a
    // different culture recomputes and replaces the cache, falling back to the generic unknown
    // item name.
    if (!Equals(_displayName.Culture, culture))
      _displayName = (culture, SiteContextPanelViewModel.TryGetDisplayName(MetaData, culture, out var displayName) ? displayName : Miscellaneous.Generic_UnknownItem_Name);

    return _displayName.Item2!;
  }

  /// <inheritdoc />
  protected override SceneModel.RenderModel GenerateRenderModel(SiteContextModelKey modelKey)
  {
    // Without terrain data the base model is returned unchanged; otherwise a copy is made with
    // only the physics type switched to terrain.
    var baseModel = base.GenerateRenderModel(modelKey);

    // Set physics model type to terrain if terrain is reported
    return modelKey.MeshData.Terrain is null ? baseModel : baseModel with
    {
        PhysModelType = RendererApi.PhysModelType.Terrain
    };
  }

  /// <inheritdoc />
  protected override SceneModel.RenderSubmesh GenerateRenderSubmesh(
      SiteContextModelKey modelKey, SiteContextMesh mesh)
  {
    var renderSubmesh = new SceneModel.RenderSubmesh();

    // Copy the mesh data
    renderSubmesh.Vertices = [..mesh.Points.Select(v => (GlmSharp.vec3)v)];
    // Normals come only from terrain data; without it the submesh has an empty normals array.
    renderSubmesh.Indices = [..mesh.TriangleIndices];

    // Compute normals
    renderSubmesh.Normals = modelKey.MeshData.Terrain?.GenerateTerrainNormals(mesh) ?? [];

    // Create material
    renderSubmesh.Material = Layer.GetRenderMaterial(modelKey.MeshData.Materials[mesh.Material], modelKey.PaperModel);

    // Set the outside material
    renderSubmesh.BackMaterial = Layer.GetRenderMaterial(
        modelKey.MeshData.Terrain?.GroundMaterial ?? modelKey.MeshData.Materials[mesh.Material],
        modelKey.PaperModel);

    return renderSubmesh;
  }

  /// <summary>
  /// Collects the buildings of a street while the site context is loaded.
  /// </summary>
  /// <param name="Street">The street to be filled with buildings.</param>
  /// <param name="Buildings">Building collection to give to street.</param>
  /// <param name="Complete">Completion handler.</param>
  public record struct StreetBuilder(StreetItem Street, ICollection<BuildingItem> Buildings, Action Complete);
}
