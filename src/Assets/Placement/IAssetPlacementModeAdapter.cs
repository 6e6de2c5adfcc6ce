namespace Eltador.ViewModels.Assets.Placement;

/// <summary>
/// Supplies viewport text for a placement mode.
/// </summary>
public interface IAssetPlacementModeAdapter
{
    /// <summary>Gets the text message which is displayed in the viewport</summary>
    /// <param name="placementMode">Placement mode of the asset approach</param>
    /// <returns>Display text</returns>
    string GetDisplayText(AssetPlacementMode placementMode);
}
