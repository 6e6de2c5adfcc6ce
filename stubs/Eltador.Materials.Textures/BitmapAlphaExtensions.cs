// Replacement for the maker's library Eltador.Materials.Textures: alpha channel helpers for texture images.
using SkiaSharp;

namespace Eltador.Materials.Textures
{
    public static class BitmapAlphaExtensions
    {
        /// <summary>True when the image's pixel format carries an alpha channel and is not marked opaque.</summary>
        public static bool HasAlphaChannel(this SKBitmap? bitmap)
        {
            if (bitmap is null || bitmap.AlphaType is SKAlphaType.Opaque or SKAlphaType.Unknown)
            {
                return false;
            }

            return bitmap.ColorType is not (SKColorType.Unknown or SKColorType.Gray8 or SKColorType.Rgb565 or SKColorType.Rgb888x
                or SKColorType.Rgb101010x or SKColorType.Bgr101010x or SKColorType.Rg88 or SKColorType.Rg1616 or SKColorType.RgF16);
        }
    }
}
