using System;
using System.IO;
using System.Threading.Tasks;
using SkiaSharp;

namespace Eltador.ViewModels.Collaboration;

/// <summary>
/// Decodes, encodes and downscales issue images with SkiaSharp.
/// </summary>
public static class CollaborationImageGenerator
{
    // Represents the maximum thumbnail size which is used on almost all displays
    public const double ThumbnailMaxDimension = 350;

    public static SKBitmap? DecodeImageResource(Task<CollaborationResourceData> task, object decodeThumbnail)
    {
        // Meant for ContinueWith: the state object selects preview or full data. Reading Result
        // blocks and rethrows if the load task failed.
        var imageData = (bool)decodeThumbnail ? task.Result.PreviewData! : task.Result.Data;

        if (imageData is null)
        {
            return null;
        }

        using (var ms = new MemoryStream(imageData))
        {
            var decodedBitmap = SKBitmap.Decode(ms);
            // Bitmaps are made immutable because cached tasks share them between callers.
            decodedBitmap?.SetImmutable();
            return decodedBitmap;
        }
    }

    public static byte[]? EncodeImageResource(SKBitmap? bitmap)
    {
        if (bitmap is null)
        {
            return null;
        }

        using var ms = new MemoryStream();
        // Encoded as JPEG at quality 90, so alpha is lost.
        var encodedBitmap = bitmap.Encode(SKEncodedImageFormat.Jpeg, 90);
        encodedBitmap.SaveTo(ms);
        return ms.ToArray();
    }

    public static byte[]? CreateThumbnailData(byte[] imageData)
    {
        var image = CreateThumbnailImage(Task.FromResult(SKBitmap.Decode(imageData)));
        return image?.Encode(SKEncodedImageFormat.Png, 100).ToArray();
    }

    public static SKBitmap? CreateThumbnailImage(Task<SKBitmap?> task)
    {
        if (task.Result is null)
        {
            return null;
        }

        // No thumbnail size change needed
        if (task.Result.Width < ThumbnailMaxDimension && task.Result.Height < ThumbnailMaxDimension)
        {
            return task.Result;
        }

        // Calculate exact scale value between width and height
        var widthScale = task.Result.Width / ThumbnailMaxDimension;
        var heightScale = task.Result.Height / ThumbnailMaxDimension;

        // Use the maximum dimension of width and height for scaling to ensure the aspect ratio is maintained
        var reverseScale = 1d / Math.Max(widthScale, heightScale);

        // Get scaled down thumbnail image
        var thumbnailImage = new SKBitmap((int)(task.Result.Width * reverseScale),
            (int)(task.Result.Height * reverseScale),
            task.Result.ColorType,
            task.Result.AlphaType);

        task.Result.ScalePixels(thumbnailImage, SKFilterQuality.High);
        thumbnailImage.SetImmutable();

        return thumbnailImage;
    }
}
