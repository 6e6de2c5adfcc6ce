/*
 * Gives static asset data per variant Guid: the name synchronously, and the thumbnail bitmap and
 * outline asynchronously.
 */
using System;
using System.Threading.Tasks;
using Eltador.FileFormats;
using SkiaSharp;

namespace Eltador.ViewModels.Assets;

public interface IAssetStaticData
{
    string GetName(Guid variantId);

    Task<SKBitmap> GetThumbnailAsync(Guid variantId);

    Task<AssetOutline> GetOutlineAsync(Guid variantId);
}
