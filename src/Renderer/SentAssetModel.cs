using Eltador.Cad.Assets;
using Eltador.Renderer;

namespace Eltador.ViewModels.Renderer;

/// <summary>
/// A renderer model made from an asset variant, remembering the variant, source and customizations it was loaded for.
/// </summary>
public class SentAssetModel : SentModel
{
    public Guid VariantId { get; init; }
    public AssetSourceType Source { get; init; }
    public string? Customizations { get; init; }

    public static implicit operator AssetModelKey(SentAssetModel model) => new(model.VariantId, model.Source, model.Customizations);
}
