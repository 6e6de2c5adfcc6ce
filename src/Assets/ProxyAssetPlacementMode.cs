/*
 * Placement mode that wraps an asset placement strategy and takes its name from the strategy's
 * PlacementMode value.
 */
using Eltador.Cad.Assets;
using Eltador.ViewModels.Assets.Placement;

namespace Eltador.ViewModels.Assets
{
    public class ProxyAssetPlacementMode : AssetPlacementMode
    {
        public IAssetPlacementStrategy Strategy { get; }

        public override string? PlacementName => Strategy.PlacementMode;

        public ProxyAssetPlacementMode(IAssetPlacementStrategy strategy)
        {
            Strategy = strategy;
        }
    }
}
