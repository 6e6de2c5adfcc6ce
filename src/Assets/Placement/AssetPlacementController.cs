/*
 * Relays asset-placement steps as events. Placement begins only after the license check passes.
 */
namespace Eltador.ViewModels.Assets.Placement;

using Eltador.License.Services;
using Eltador.ViewModels.ClickTracking;
using System;

public class AssetPlacementController : IAssetPlacementController
{
    private readonly IChaosSessionManager _chaosSessionManager;

    public AssetPlacementController(IChaosSessionManager chaosSessionManager)
    {
        _chaosSessionManager = chaosSessionManager;
    }

    public event EventHandler<AssetPlacementEventArgs>? AssetPlacementStarted;

    public event EventHandler<AssetPlacementUserAction>? AssetPlaced;

    public event EventHandler<AssetPlacementCompletionEventArgs>? AssetPlacementEnded;

    public event EventHandler<AssetPlacementErrorEventArgs>? AssetPlacementError;

    public void BeginAssetPlacement(AssetPlacementEventArgs e)
    {
        try
        {
            _chaosSessionManager.VerifyLicense(ProductId.Eltador);
            // The catch also covers exceptions thrown by AssetPlacementStarted handlers, so those
            // exceptions are reported through AssetPlacementError too.
            AssetPlacementStarted?.Invoke(this, e);
        }
        catch (Exception ex)
        {
            AssetPlacementError?.Invoke(this, new AssetPlacementErrorEventArgs(ex));
        }
    }

    public void OnAssetPlaced(Guid assetId, Cad.Assets.AssetSourceType assetSource, string? placementMode)
    {
        // A null placement mode is reported as "Generic".
        AssetPlaced?.Invoke(this, new AssetPlacementUserAction(assetId, placementMode ?? "Generic", assetSource));
    }

    public void OnAssetPlaced(AssetPlacementEventArgs e)
    {
        // Uses the name of the event's placement mode, which is null when the event carries no
        // mode.
        OnAssetPlaced(e.Definition.Id, e.AssetSource, e.PlacementMode?.PlacementName);
    }

    public void EndAssetPlacement(bool returnToAssetSelection, bool hasLeftPlacementMode)
    {
        AssetPlacementEnded?.Invoke(this, new AssetPlacementCompletionEventArgs(returnToAssetSelection, hasLeftPlacementMode));
    }
}
