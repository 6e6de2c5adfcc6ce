using System;
using System.Collections.Generic;
using System.IO;
using SkiaSharp;
using static System.StringComparison;
using static System.BitConverter;
using static SkiaSharp.SKEncodedImageFormat;

namespace Eltador.ViewModels.Panorama;

public static class PanoramaUtils
{
    /// <summary>
    /// Lookups ignore case, so ".JPG" and ".jpg" both map to JPEG.
    /// </summary>
    private static readonly Dictionary<string, SKEncodedImageFormat> ExtensionToFormatDictionary = new(StringComparer.InvariantCultureIgnoreCase)
    {
        {".jpg", Jpeg},
        {".jpeg", Jpeg},
        {".png", Png},
        {".bmp", Bmp}
    };

    public static SKEncodedImageFormat FilepathToFormat(string filename)
    {
        var extension = Path.GetExtension(filename);
        return ExtensionToFormatDictionary[extension];
    }

    /// <summary>
    /// Resize image to a defined maximum size if it is larger.
    /// A resized image is always encoded to PNG
    /// </summary>
    public static byte[] CreateThumbnail(byte[] imageData, int maxSize = 600)
    {
        // Reads only the header dimensions, so images already small enough are never fully decoded
        // and are returned unchanged.
        var size = SKBitmap.DecodeBounds(imageData);

        if (size.Width <= maxSize && size.Height <= maxSize)
        {
            return imageData;
        }

        using var image = SKBitmap.Decode(imageData);
        var scaledSize = SKSizeI.Empty;
        // The scale comes from the larger side, with the aspect ratio kept: a 4000×2000 image
        // becomes 600×300.
        scaledSize.Width = Math.Min(maxSize, image.Width * maxSize / image.Height);
        scaledSize.Height = image.Height * scaledSize.Width / image.Width;
        using var scaledImage = image.Resize(scaledSize, new SKSamplingOptions(SKCubicResampler.Mitchell));
        using var stream = new MemoryStream();
        scaledImage.Encode(stream, SKEncodedImageFormat.Png, 100);

        return stream.ToArray();
    }

    /// <summary>
    /// Converts the given data buffer into JPEG format.
    /// </summary>
    /// <param name="imageBytes">Image data array. Decodable by SkiaSharp.</param>
    /// <param name="quality">Compression quality: 100 is highest quality, 0 is lowest.</param>
    /// <returns>JPEG image array with the given quality</returns>
    public static byte[] ConvertToJpeg(byte[] imageBytes, int quality = 100)
    {
        using var stream = new MemoryStream();
        SKBitmap.Decode(imageBytes).Encode(Jpeg, quality).SaveTo(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Writes a BMP file to target Stream. This is currently needed for our Export Dialog (since
    /// SkiaSharp cannot encode new bitmaps to BMP and we don't have more time to invest...).
    /// </summary>
    public static void WriteBmpToStream(Stream stream, byte[] data, int width, int height)
    {
        // https://en.wikipedia.org/wiki/BMP_file_format#File_structure
        stream.Write("BM"u8); // magic 2B
        // 54 bytes of headers (14 file header plus 40 BITMAPINFOHEADER) come before the pixel
        // data, which is why the data offset below is 0x36.
        stream.Write(IntToArray(54 + data.Length)); // file size 4B
        stream.Write([0x00, 0x00, 0x00, 0x00]); // reserved 4B
        stream.Write([0x36, 0x00, 0x00, 0x00]); // bitmap data offset 4B
        stream.Write([0x28, 0x00, 0x00, 0x00]); // DIB header size BITMAPINFOHEADER 4B
        stream.Write(IntToArray(width)); // DIB header: image width 4B
        stream.Write(IntToArray(height * -1)); // DIB header: image height 4B (negative for top-down)
        stream.Write([0x01, 0x00]); // DIB header: number of color planes 2B
        stream.Write([0x20, 0x00]); // DIB header: number of bits per pixel 2B
        stream.Write([0x00, 0x00, 0x00, 0x00]); // DIB header: compression method 4B
        stream.Write(IntToArray(data.Length)); // DIB header: image size (this may alternatively be set to zero) 4B
        stream.Write([0xC4, 0x0E, 0x00, 0x00]); // DIB header: horizontal resolution in pixel per meter 4B
        stream.Write([0xC4, 0x0E, 0x00, 0x00]); // DIB header: vertical resolution in pixel per meter 4B
        stream.Write([0x00, 0x00, 0x00, 0x00]); // DIB header: color table size 4B
        stream.Write([0x00, 0x00, 0x00, 0x00]); // DIB header: important color count (can also be set to 0) 4B

        // On macOS the first three bytes of each 4-byte pixel are reversed to match BMP's BGR
        // order. This modifies the caller's array in place.
        if (OperatingSystem.IsMacOS())
        {
            for(var i = 0; i < data.Length; i+=4)
            {
                new Span<byte>(data,i,3).Reverse();
            }
        }

        stream.Write(data); // BMP image data
    }

    private static byte[] IntToArray(int num)
    {
        // BMP header fields are little-endian, so on big-endian machines the bytes are reversed.
        var result = GetBytes(num);

        // BitConverter is machine dependent, so we need to transform to a common format
        if (!IsLittleEndian)
        {
            Array.Reverse(result);
        }

        return result;
    }
}
