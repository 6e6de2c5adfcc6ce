namespace Eltador.ViewModels.Assets.Placement;

using Eltador.Cad.Assets;
using System.Collections.Generic;
using System.Linq;

public class AssetPlacementModeProvider : IAssetPlacementModeProvider
{
    public AssetPlacementModeProvider(ICadAssets assets)
    {
        // Each CAD placement strategy is wrapped once, at construction.
        var strategies = assets.PlacementStrategies.Select(static x => (AssetPlacementMode)new ProxyAssetPlacementMode(x)).ToList();

        this.PlacementModes = strategies;
        // The first strategy becomes the default; this is null when the CAD reports no strategies.
        this.DefaultPlacementMode = strategies.FirstOrDefault();
    }

    public IReadOnlyCollection<AssetPlacementMode> PlacementModes { get; }

    public AssetPlacementMode DefaultPlacementMode { get; }
}
