/*
 * Controls the variants chosen for multi-asset placement, exposed as a read-only observable
 * collection and added singly or in ranges.
 */
using Eltador.Collections;
using System;
using System.Collections.Generic;

namespace Eltador.ViewModels.RendererAssetLibrary
{
    public interface IMultiAssetPlacementControls
    {
        IReadOnlyObservableCollection<MultiAssetPlacementItemViewModel> SelectedVariants { get; }

        void AddVariant(MultiAssetPlacementItemViewModel placementVariant);
        void AddVariantRange(IEnumerable<MultiAssetPlacementItemViewModel> placementVariants);

        /// <summary>
        /// Removal goes by variant Guid, while adding takes whole item view models.
        /// </summary>
        void RemoveVariant(Guid variantId);
        void RemoveVariantRange(IEnumerable<Guid> variantIds);

        void ClearAssetSelection();
    }
}
