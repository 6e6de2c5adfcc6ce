/*
 * Event data naming a changed asset by its source and ID; both values are fixed at construction.
 */
using Eltador.Cad.Assets;
using System;

namespace Eltador.ViewModels.Assets.Local;

public class AssetChangedEventArgs : EventArgs
{
    public AssetSourceType Source { get; }
    
    public Guid AssetId { get; }
    
    public AssetChangedEventArgs(AssetSourceType source, Guid assetId)
    {
        Source = source;
        AssetId = assetId;
    }
}
