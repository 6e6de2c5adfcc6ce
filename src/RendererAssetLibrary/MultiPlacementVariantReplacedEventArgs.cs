/*
 * Carries the id and the new variant model to VariantsReplaced handlers; both are fixed at
 * construction.
 */
using Eltador.ViewModels.Assets;

namespace Eltador.ViewModels.RendererAssetLibrary;

public class MultiPlacementVariantReplacedEventArgs : EventArgs
{
    public Guid VariantId { get; }
    public VariantViewModel Variant { get; }

    public MultiPlacementVariantReplacedEventArgs(Guid variantId, VariantViewModel variant)
    {
        VariantId = variantId;
        Variant = variant;
    }
}
