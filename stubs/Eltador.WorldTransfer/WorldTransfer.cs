// Stand-in for the renderer host's world transfer (Eltador.WorldTransfer): events of a world update.
namespace Eltador.WorldTransfer;

public class WorldTransferEventArgs : EventArgs
{
    public WorldTransferEventArgs() { }
    public WorldTransferEventArgs(bool isFullUpdate) => IsFullUpdate = isFullUpdate;
    public bool IsFullUpdate { get; }
}

public class AssetDownloadFailedEventArgs : EventArgs
{
    public Guid[] AssetIds { get; init; } = [];
}
