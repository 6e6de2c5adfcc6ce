using Eltador.Cad.Assets;
using Eltador.ViewModels.Assets.Customization;

namespace Eltador.ViewModels.Renderer;

/// <summary>
/// Identifies a material of an asset package in the renderer material collection: the asset, its source, the material
/// file name and the customization applied to it.
/// </summary>
public sealed record AssetMaterialId
{
    public Guid AssetId { get; init; }
    public AssetSourceType Source { get; init; }
    public string Name { get; init; } = string.Empty;
    public IMaterialCustomizationData? CustomizationData { get; init; }
}
