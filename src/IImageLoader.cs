/*
 * Loads images as SkiaSharp bitmaps, converts byte data or files to PNG, and flags unsupported
 * image formats.
 */
using SkiaSharp;

namespace Eltador.ViewModels
{
    public interface IImageLoader
    {
        byte[] ConvertToPng(byte[] imageData);
        (string File, byte[] Data) ConvertToPng(string filePath);

        bool IsImageFormatUnsupported(string filePath);

        SKBitmap LoadImage(string filepath);

        bool TryLoadImage(string filepath, out SKBitmap image);
    }
}
