using Eltador.Cad.Assets;
using Eltador.FileFormats;
using Eltador.RendererApi.DataModel;
using Eltador.ViewModels.Renderer;

namespace Eltador.ViewModels.RendererAssetLibrary;

/// <summary>
/// Stores all the data that is necessary to register and place an asset in the renderer. Corresponds to a single asset variant.
/// </summary>
public record AssetPlacementDefinition
{
    /// <summary>
    /// Source of the asset (.ensasset, VRay .vrmat, predefined)
    /// </summary>
    public AssetSourceType Source { get; init; }

    /// <summary>
    /// ID of the asset this variant of which will be placed in the scene. After placement, use <see cref="VariantId"/> to identify the instance.
    /// </summary>
    public Guid AssetId { get; init; }

    /// <summary>
    /// Variant of the asset
    /// </summary>
    public Guid VariantId { get; init; }

    /// <summary>
    /// Name of the variant (and the asset)
    /// </summary>
    public string Name { get; internal init; }

    /// <summary>
    /// Part of the AssetModelKey, so definitions that differ only in customizations map to
    /// different models.
    /// </summary>
    public string? Customizations { get; init; }

    /// <summary>
    /// Geometry placed in the scene when the actual mesh data for an instance is not yet available.
    /// </summary>
    public AssetOutline Outline { get; init; }

    public AssetPlacementDefinition(AssetSourceType sourceType, Guid assetId, Guid variantId, string name, AssetOutline outline, string? customizations = null)
    {
        Source = sourceType;
        AssetId = assetId;
        VariantId = variantId;
        Name = name;
        Customizations = customizations;
        Outline = outline;
    }

    /// <summary>
    /// Converts the current instance into placeholder data that can be posted to the renderer and creates an asset placed in the scene.
    /// </summary>
    public PlaceholderData ToPlaceholderData()
    {
        var data = new PlaceholderData();
        
        data.Vertices.AddRange(Outline.Points);
        // The index count equals the number of triangle indices, which is three per triangle; for
        // example, 4 triangles give 12.
        data.NumIndices = Outline.TriangleIndices.Length;

        // One collector holds every index of the outline.
        var indices = new IndexCollector(-1, -1);
        indices.Indices.AddRange(Outline.TriangleIndices);
        data.IndexCollectors.Add(indices);

        return data;
    }

    public static explicit operator AssetModelKey(AssetPlacementDefinition definition)
    {
        return new AssetModelKey(definition.VariantId, definition.Source, definition.Customizations);
    }
}
/// <summary>
/// Contains additional information about an <see cref="AssetPlacementDefinition"/> and its operation used in event invocations related to the asset modification queue.
/// </summary>
public class AssetPlacementDefinitionEventArgs : EventArgs
{
    /// <summary>
    /// Instance ID in the renderer
    /// </summary>
    public Eltador.Renderer.RendererInstanceId SourceEntity { get; init; }
    
    /// <summary>
    /// Placement definition
    /// </summary>
    public required AssetPlacementDefinition Definition { get; init; }
}
