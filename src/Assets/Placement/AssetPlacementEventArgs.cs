/*
 * Immutable event data for starting a placement: the asset definition, its source, an optional
 * placement mode and optional parametric options text.
 */
using System;
using Eltador.Cad.Assets;

namespace Eltador.ViewModels.Assets.Placement;

public class AssetPlacementEventArgs : EventArgs
{
    public AssetDefinition Definition { get; }

    public AssetSourceType AssetSource { get; }

    /// <summary>
    /// Null means no mode was chosen, and the asset manager then substitutes the default mode.
    /// </summary>
    public AssetPlacementMode? PlacementMode { get; }

    public string? ParametricOptionsData { get; }

    public AssetPlacementEventArgs(AssetDefinition definition, AssetSourceType assetSource,
        AssetPlacementMode? placementMode, string? parametricOptionsData)
    {
        Definition = definition;
        AssetSource = assetSource;
        PlacementMode = placementMode;
        ParametricOptionsData = parametricOptionsData;
    }
}
