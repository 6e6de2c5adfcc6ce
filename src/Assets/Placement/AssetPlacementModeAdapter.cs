/*
 * Both methods cast to ProxyAssetPlacementMode, so passing any other mode type throws
 * InvalidCastException.
 */
namespace Eltador.ViewModels.Assets.Placement;

using Eltador.Cad.Assets;

public class AssetPlacementModeAdapter : IAssetPlacementModeAdapter
{
    public string GetDisplayText(AssetPlacementMode placementMode)
    {
        return ((ProxyAssetPlacementMode)placementMode).Strategy.DisplayName;
    }

    public IAssetPlacementStrategy GetProxyPlacementStrategy(AssetPlacementMode placementMode)
    {
        return ((ProxyAssetPlacementMode)placementMode).Strategy;
    }
}
