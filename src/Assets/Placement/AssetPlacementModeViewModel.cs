/*
 * A mutable holder that pairs a placement mode with its display text and default flag.
 */
namespace Eltador.ViewModels.Assets.Placement;

public class AssetPlacementModeViewModel
{
    public AssetPlacementMode? Value { get; set; }

    public string? Text { get; set; }

    public bool IsDefault { get; set; }
}
