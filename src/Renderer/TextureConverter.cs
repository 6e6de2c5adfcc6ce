/*
 * Builds renderer texture slots from CAD textures. It picks a source for the texture's kind,
 * resolves that source to a file path (directly or through the texture cache), then copies
 * brightness and inversion, maps the slot kind, and sets the transformation. Raw bitmaps are
 * encoded to PNG before caching, so the renderer only ever gets paths.
 */
using Eltador.Cad.Materials;
using Eltador.RendererApi;
using GlmSharp;
using SkiaSharp;

namespace Eltador.ViewModels.Renderer;

/// <summary>
/// Converts CAD textures into renderer texture slots. Texture contents that are not files on disk (embedded file
/// contents, raw bitmaps) are written through the texture cache, so every slot refers to a file. The renderer variant
/// (isForRenderer) plays video textures from the video file; otherwise the video's thumbnail image is used.
/// </summary>
public class TextureConverter
{
    private readonly ITextureCache _textureCache;
    private readonly bool _isForRenderer;

    public TextureConverter(ITextureCache textureCache, bool isForRenderer = false)
    {
        _textureCache = textureCache;
        _isForRenderer = isForRenderer;
    }

    public TextureSlotParams Convert(Texture texture, mat3 defaultTransformation)
    {
        ArgumentNullException.ThrowIfNull(texture);
        // A video gives its video file only for the renderer variant, else its thumbnail; any
        // texture kind not listed yields null and fails just below.
        TextureSource? source = texture switch
        {
            ImageTexture image => image.ImageSource,
            VideoTexture video when _isForRenderer => video.VideoSource,
            VideoTexture video => video.ThumbnailSource,
            _ => null,
        };

        // Starting from the default slot leaves every field not set here at its default value.
        var slot = TextureSlotParams.Default;
        slot.File = ToFile(source ?? throw new InvalidOperationException("The texture has no image."));
        slot.Brightness = (float)texture.Brightness;
        slot.IsInverted = texture.IsInverted;
        // Slot kinds without a mapping, including diffuse itself, become DIFFUSE.
        slot.Source = texture.Slot switch
        {
            SlotSource.Roughness => TextureSlotParams.SlotSource.ROUGHNESS,
            SlotSource.Reflection => TextureSlotParams.SlotSource.REFLECTION,
            SlotSource.Opacity => TextureSlotParams.SlotSource.OPACITY,
            SlotSource.Bump => TextureSlotParams.SlotSource.BUMP,
            SlotSource.Normal => TextureSlotParams.SlotSource.NORMAL,
            _ => TextureSlotParams.SlotSource.DIFFUSE,
        };
        switch (texture.Transformation)
        {
            case ExplicitTransformation explicitTransformation:
                slot.Transformation = (mat3)explicitTransformation.Transformation;
                // A world-plane coordinate system maps to ABSOLUTE; every other type maps to
                // RELATIVE.
                slot.wcsType = explicitTransformation.WorldCoordinateSystemType == WorldCoordinateSystemType.WorldPlane
                    ? TextureSlotParams.WcsType.ABSOLUTE
                    : TextureSlotParams.WcsType.RELATIVE;
                break;
            default:
                // Without an explicit transformation the caller's default matrix is used and the
                // coordinate system stays UNSPECIFIED.
                slot.Transformation = defaultTransformation;
                slot.wcsType = TextureSlotParams.WcsType.UNSPECIFIED;
                break;
        }

        return slot;
    }

    private string ToFile(TextureSource source)
    {
        switch (source)
        {
            case FilepathTextureSource filepath:
                // A missing file is reported here with its path rather than left for the renderer
                // to find.
                if (!File.Exists(filepath.Filepath))
                    throw new FileNotFoundException("Texture file not found.", filepath.Filepath);
                return filepath.Filepath;
            case FileContentTextureSource content:
                return _textureCache.Write(content.Content, content.FilenameHint, ExtensionOf(content.ImageType));
            case BitmapTextureSource bitmapSource:
                // The bitmap and its encoded PNG data are both disposed once ToArray has copied
                // the bytes for the cache.
                using (var bitmap = ToBitmap(bitmapSource))
                using (var data = bitmap.Encode(SKEncodedImageFormat.Png, 100))
                    return _textureCache.Write(data.ToArray(), bitmapSource.FilenameHint, ".png");
            default:
                throw new NotSupportedException($"Texture source {source.GetType().Name} is not supported.");
        }
    }

    /// <summary>
    /// Encodings not listed here, PNG among them, get ".png".
    /// </summary>
    private static string ExtensionOf(BitmapEncoding encoding) => encoding switch
    {
        BitmapEncoding.Jpeg => ".jpg",
        BitmapEncoding.Bmp => ".bmp",
        BitmapEncoding.Tga => ".tga",
        BitmapEncoding.Tiff => ".tif",
        BitmapEncoding.Webp => ".webp",
        _ => ".png",
    };

    /// <summary>
    /// The raw RGBA pixels (unpremultiplied, rows top to bottom) of the source as a bitmap.
    /// </summary>
    public static SKBitmap ToBitmap(BitmapTextureSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // At least Width*Height*4 bytes are required, e.g. 2x3 pixels need 24; any extra bytes are
        // ignored.
        if (source.Width <= 0 || source.Height <= 0 || source.Pixels.Length < source.Width * source.Height * 4)
            throw new ArgumentException("The bitmap source has no complete pixel data.", nameof(source));

        var bitmap = new SKBitmap(new SKImageInfo(source.Width, source.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
        // Copies exactly Width*Height*4 bytes into the bitmap's pixel memory; the caller owns and
        // must dispose the returned bitmap.
        System.Runtime.InteropServices.Marshal.Copy(source.Pixels, 0, bitmap.GetPixels(), source.Width * source.Height * 4);
        return bitmap;
    }
}
