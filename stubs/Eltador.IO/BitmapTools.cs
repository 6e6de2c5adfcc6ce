// Replacement for the maker's library Eltador.IO: image helpers (SkiaSharp).
using SkiaSharp;

namespace Eltador.IO;

public static class BitmapTools
{
    /// <summary>True when every pixel of the image is fully opaque (alpha 255); an image without alpha counts as all white.</summary>
    public static bool HasAllWhiteAlphaChannel(SKBitmap? bitmap)
    {
        if (bitmap == null)
        {
            return false;
        }

        if (bitmap.AlphaType == SKAlphaType.Opaque)
        {
            return true;
        }

        for (var y = 0; y < bitmap.Height; y++)
        {
            for (var x = 0; x < bitmap.Width; x++)
            {
                if (bitmap.GetPixel(x, y).Alpha != byte.MaxValue)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// The physical size of the image in metres, scaled so that its longer side is one metre and the aspect ratio
    /// of the pixels is kept: a 2000x1000 image gives (1.0, 0.5).
    /// </summary>
    public static (double Width, double Height) GetPhysicalSizeInMetersScaledToOneMeter(byte[] imageContent)
    {
        using var data = SKData.CreateCopy(imageContent);
        using var codec = SKCodec.Create(data) ?? throw new ArgumentException("The data is not an image in a supported format.", nameof(imageContent));
        var info = codec.Info;
        if (info.Width <= 0 || info.Height <= 0)
        {
            throw new ArgumentException("The image has no pixels.", nameof(imageContent));
        }

        double longer = Math.Max(info.Width, info.Height);
        return (info.Width / longer, info.Height / longer);
    }
}
