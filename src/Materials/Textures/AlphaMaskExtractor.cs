/*
 * Checks images for an alpha channel and copies that channel into a grayscale bitmap. The
 * file-name overload loads the image first and turns any load failure into a logged false result.
 */
using System;
using SkiaSharp;
using Eltador.Materials.Textures;

namespace Eltador.ViewModels.Materials.Textures;

public sealed class AlphaMaskExtractor : IAlphaMaskExtractor
{
    private readonly IImageLoader _imageLoader;
    private readonly ILogger _logger;

    public AlphaMaskExtractor(IImageLoader imageLoader, ILogger logger)
    {
        _imageLoader = imageLoader;
        _logger = logger;
    }

    public bool HasAlphaChannel(string? filename)
    {
        // A null or empty name returns false without calling the loader.
        if (string.IsNullOrEmpty(filename))
            return false;

        try
        {
            var bitmap = _imageLoader.LoadImage(filename);
            return HasAlphaChannel(bitmap);
        }
        catch (Exception e)
        {
            _logger.LogException(e, $"Could not load image file {filename}");
        }

        return false;
    }

    public bool HasAlphaChannel(SKBitmap source) => source.HasAlphaChannel();

    public SKBitmap ExtractAlphaChannelImage(SKBitmap source)
    {
        if (!HasAlphaChannel(source))
            return null;

        // The result has the source's size in Gray8 format; null is returned when there is no
        // alpha channel or the extraction fails.
        var result = new SKBitmap(source.Width, source.Height, SKColorType.Gray8, SKAlphaType.Opaque);
        return source.ExtractAlpha(result) ? result : null;
    }
}
