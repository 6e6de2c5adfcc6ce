/*
 * Keeps the variants chosen for multi-placement in a dictionary keyed by variant id, and
 * membership in it is what IsSelectedForMultiPlacement reports. Adding an existing id overwrites
 * it silently, and removing an absent id does nothing. Only ReplaceVariant raises
 * VariantsReplaced, and only for an id already present.
 */
using Eltador.ViewModels.Assets;

namespace Eltador.ViewModels.RendererAssetLibrary;

public class MultiAssetPlacementManager : IMultiAssetPlacementManager
{
    private readonly Dictionary<Guid, VariantViewModel> _variants = new();

    public event EventHandler<MultiPlacementVariantReplacedEventArgs> VariantsReplaced;

    public void AddVariant(Guid variantId, VariantViewModel variant)
    {
        _variants[variantId] = variant;
    }

    public void Clear()
    {
        _variants.Clear();
    }

    public VariantViewModel GetVariant(Guid variantId)
    {
        if (!IsSelectedForMultiPlacement(variantId))
            return null;
        return _variants[variantId];
    }

    public bool IsSelectedForMultiPlacement(Guid variantId)
    {
        return _variants.ContainsKey(variantId);
    }

    public void RemoveVariant(Guid variantId)
    {
        _variants.Remove(variantId);
    }

    /// <summary>
    /// Returns false and raises nothing for an id that is not yet selected, so replacing can never
    /// add a variant.
    /// </summary>
    public bool ReplaceVariant(Guid variantId, VariantViewModel variant)
    {
        if (!IsSelectedForMultiPlacement(variantId))
            return false;

        AddVariant(variantId, variant);
        VariantsReplaced?.Invoke(this, new MultiPlacementVariantReplacedEventArgs(variantId, variant));
        return true;
    }
}
