/*
 * Carries the source type and GUID of a changed variant to event handlers.
 */
using Eltador.Cad.Assets;
using System;

namespace Eltador.ViewModels.Assets.Local;

public class VariantChangedEventArgs : EventArgs
{
    public AssetSourceType Source { get; }

    public Guid VariantId { get; }

    public VariantChangedEventArgs(AssetSourceType source, Guid variantId)
    {
        Source = source;
        VariantId = variantId;
    }
}
