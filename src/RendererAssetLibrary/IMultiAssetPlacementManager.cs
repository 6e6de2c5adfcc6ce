/*
 * Maps Guids to variant view models chosen for multi-placement; ReplaceVariant returns a bool, and
 * VariantsReplaced carries replacement event arguments.
 */
using Eltador.ViewModels.Assets;
using System;

namespace Eltador.ViewModels.RendererAssetLibrary
{
    public interface IMultiAssetPlacementManager
    {
        event EventHandler<MultiPlacementVariantReplacedEventArgs> VariantsReplaced;
        void AddVariant(Guid variantId, VariantViewModel variant);
        void Clear();

        VariantViewModel GetVariant(Guid variantId);
        bool IsSelectedForMultiPlacement(Guid variantId);
        void RemoveVariant(Guid variantId);
        bool ReplaceVariant(Guid variantId, VariantViewModel variant);
    }
}
