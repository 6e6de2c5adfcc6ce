/*
 * Supplies a fallback SkiaSharp bitmap.
 */
using SkiaSharp;

namespace Eltador.ViewModels.Materials.Textures.TextureSourceProvider;

public interface IFallbackImageProvider
{    
    SKBitmap LoadFallbackImage();
}
