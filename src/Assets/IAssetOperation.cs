/*
 * Pairs an asset scene item with one of its Checkpoint values.
 */
using Eltador.Cad.Assets;

namespace Eltador.ViewModels.Assets;

public interface IAssetOperation
{
    AssetSceneItem Item { get; }

    AssetSceneItem.Checkpoint Checkpoint { get; }
}
