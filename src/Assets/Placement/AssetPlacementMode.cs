/*
 * Base type for placement modes, each exposing a display name; the generic mode has none.
 */
namespace Eltador.ViewModels.Assets.Placement;

public abstract class AssetPlacementMode
{
    public abstract string PlacementName { get; }
}

public class GenericPlacementMode : AssetPlacementMode
{
    public override string? PlacementName => null;
}
