/*
 * Coordinates asset placement sessions. Three events announce start, end and errors. The methods
 * carry the begin notification, a notification for each placed asset, and the end notification,
 * which includes whether to return to asset selection.
 */
using Eltador.Cad.Assets;
using System;

namespace Eltador.ViewModels.Assets.Placement;

public interface IAssetPlacementController
{
    event EventHandler<AssetPlacementEventArgs>? AssetPlacementStarted;

    event EventHandler<AssetPlacementCompletionEventArgs>? AssetPlacementEnded;

    event EventHandler<AssetPlacementErrorEventArgs>? AssetPlacementError;

    void BeginAssetPlacement(AssetPlacementEventArgs e);

    /// <summary>
    /// This overload takes the id, source and mode string directly instead of an
    /// AssetPlacementEventArgs.
    /// </summary>
    void OnAssetPlaced(Guid assetId, AssetSourceType assetSource, string placementMode);

    void OnAssetPlaced(AssetPlacementEventArgs e);

    void EndAssetPlacement(bool returnToAssetSelection, bool hasLeftPlacementMode);
}
