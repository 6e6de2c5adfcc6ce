/*
 * Event data sent when a placement completes: whether to return to asset selection and whether
 * placement mode has been left. Both values are fixed at construction.
 */
using System;

namespace Eltador.ViewModels.Assets.Placement
{
    public class AssetPlacementCompletionEventArgs : EventArgs
    {
        public bool ReturnToAssetSelection { get; }

        public bool HasLeftPlacementMode { get; }

        public AssetPlacementCompletionEventArgs(bool returnToAssetSelection, bool hasLeftPlacementMode)
        {
            ReturnToAssetSelection = returnToAssetSelection;
            HasLeftPlacementMode = hasLeftPlacementMode;
        }
    }
}
