namespace Eltador.ViewModels.Assets;

using Eltador.SceneModel;
using System.Numerics;

#pragma warning disable SA1600 // Elements should be documented

/// <summary>
/// Moves or re-customises an item that already exists in the host; the item needs a host id.
/// </summary>
public class TransformOperation : IAssetOperation
{
    public required AssetSceneItem Item { get; init; }

    public required AssetSceneItem.Checkpoint Checkpoint { get; init; }
}


/// <summary>
/// Represents an operation that is execute either by the user including adding an asset to the scene,
/// or by a feature adding things like ancilliary assets, or when loading a Revit specific design.
/// </summary>
public class CreateOperation : IAssetOperation
{
    public required AssetSceneItem Item { get; init; }

    public required AssetSceneItem.Checkpoint Checkpoint { get; init; }

    public required PlaceholderModel Placeholder { get; init; }
}


/// <summary>
/// The item must already have a host id, or conversion throws.
/// </summary>
public class DeleteOperation : IAssetOperation
{
    public required AssetSceneItem Item { get; init; }

    public required AssetSceneItem.Checkpoint Checkpoint { get; init; }
}
