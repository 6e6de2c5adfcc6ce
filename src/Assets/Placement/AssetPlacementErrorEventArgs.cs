/*
 * Event data carrying the exception raised during an asset placement.
 */
using System;

namespace Eltador.ViewModels.Assets.Placement
{
    public class AssetPlacementErrorEventArgs : EventArgs
    {
        public AssetPlacementErrorEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }
}
