/*
 * Supplies placement mode view models through a Try call whose bool result reports whether any
 * were provided.
 */
using System.Collections.Generic;
using Eltador.ViewModels.Assets.Placement;

namespace Eltador.ViewModels.Assets;
public interface IAssetPlacementModeViewModelProvider
{
    bool TryGetPlacementModeViewModels(out IList<AssetPlacementModeViewModel> viewModels);
}
