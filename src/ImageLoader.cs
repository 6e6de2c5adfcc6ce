/*
 * Loads image files into SkiaSharp bitmaps and converts image data to PNG through the renderer's
 * utilities API. LoadImage decodes with Skia directly unless the extension is on the unsupported
 * list. Such files are read into memory, converted to PNG and decoded from the result.
 * TryLoadImage wraps LoadImage and returns false for missing files, for data that cannot be
 * decoded, or for exceptions, which it logs. The path-based ConvertToPng also writes its output
 * under the temporary directory.
 */
using System;
using System.IO;
using System.Linq;
using Eltador.FileSystem;
using Eltador.RendererApi;
using SkiaSharp;

namespace Eltador.ViewModels;

public class ImageLoader : IImageLoader
{
    /// <summary>
    /// Matched case-insensitively against the end of the path, so "Wood.TGA" counts as unsupported.
    /// </summary>
    private static readonly string[] UnsupportedFileExtensions = new[] {".tga", ".tiff"};

    private readonly IEltadorInstance _instance;
    private readonly IFileSystemProvider _fileSystemProvider;
    private readonly IApplicationDirectories _applicationDirectories;
    private readonly ILogger _logger;

    public ImageLoader(IEltadorInstance instance, IFileSystemProvider fileSystemProvider, IApplicationDirectories applicationDirectories, ILogger logger)
    {
        _instance = instance;
        _fileSystemProvider = fileSystemProvider;
        _applicationDirectories = applicationDirectories;
        _logger = logger;
    }

    public bool TryLoadImage(string filepath, out SKBitmap? image)
    {
        image = null;

        try
        {
            if (!_fileSystemProvider.Exists(filepath))
            {
                return false;
            }

            // Skia gives null instead of throwing for data it can't decode.
            image = LoadImage(filepath);
            return image != null;
        }
        catch (Exception ex)
        {
            _logger.LogException(ex);
        }

        return false;
    }

    public SKBitmap LoadImage(string filepath)
    {
        // Skia can't load some formats, so we have to convert them manually
        if (IsImageFormatUnsupported(filepath))
        {
            using var stream = _fileSystemProvider.OpenRead(filepath);
            // The MemoryStream wraps this preallocated array, so CopyTo fills fileData directly.
            var fileData = new byte[stream.Length];

            using (var buffer = new MemoryStream(fileData))
            {
                stream.CopyTo(buffer);
            }

            // A failed conversion (null) becomes a NotSupportedException, which TryLoadImage
            // catches and logs.
            using var convertedStream = new MemoryStream(ConvertToPng(fileData) ?? throw new NotSupportedException());
            return SKBitmap.Decode(convertedStream);
        }

        return SKBitmap.Decode(filepath);
    }

    public (string File, byte[] Data) ConvertToPng(string file)
    {
        // A new GUID folder per call keeps same-named files apart, e.g.
        // Temporary/ConvertedTextures/<guid>/Wood.png.
        var convertedPath = Path.Combine(_applicationDirectories.Temporary, "ConvertedTextures", Guid.NewGuid().ToString(), Path.GetFileNameWithoutExtension(file) + ".png");
        _fileSystemProvider.CreateDirectory(Path.GetDirectoryName(convertedPath));
        var data = ConvertToPng(_fileSystemProvider.ReadAllBytes(file));
        _fileSystemProvider.WriteAllBytes(convertedPath, data);
        return (convertedPath, data);
    }

    public byte[]? ConvertToPng(byte[] imageData)
    {
        // The API scope is disposed once the conversion returns; a failed conversion yields null.
        using var apiScope = _instance.BeginApiScope();
        return apiScope.GetUtilitiesApi().TryConvertToPng(imageData, out var result) ? result : null;
    }

    public bool IsImageFormatUnsupported(string filePath) => UnsupportedFileExtensions.Any(e => filePath.EndsWith(e, StringComparison.InvariantCultureIgnoreCase));
}
