/*
 * Exposes the available asset placement modes and the mode used by default.
 */
using System.Collections.Generic;

namespace Eltador.ViewModels.Assets.Placement;

public interface IAssetPlacementModeProvider
{
    IReadOnlyCollection<AssetPlacementMode> PlacementModes { get; }

    AssetPlacementMode DefaultPlacementMode { get; }
}
