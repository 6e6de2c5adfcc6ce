/*
 * Tests bitmaps or files for an alpha channel and extracts that channel as a bitmap.
 */
using SkiaSharp;

namespace Eltador.ViewModels.Materials.Textures;

public interface IAlphaMaskExtractor
{
    SKBitmap ExtractAlphaChannelImage(SKBitmap source);
    bool HasAlphaChannel(SKBitmap source);
    bool HasAlphaChannel(string filename);
}
