/*
 * Produces the bump texture source for an image file or an existing texture slot. A file in an
 * unsupported format is first converted to PNG. A file that fails to load is replaced by the
 * fallback image, marked as not embedded. A file detected as an RGB bump map is reduced to 8-bit
 * gray. Slots without an original image give the empty source, and every slot image is copied to
 * gray.
 */
#nullable enable
using Eltador.RendererApi;
using Eltador.ViewModels.Renderer;
using SkiaSharp;

namespace Eltador.ViewModels.Materials.Textures.TextureSourceProvider
{
    public sealed class BumpTextureSourceProvider : ITextureSourceProvider
    {
        private readonly IFallbackImageProvider _imageProvider;
        private readonly IImageLoader _imageLoader;
        private readonly IBumpMapTypeDetector _bumpMapTypeDetector;

        public BumpTextureSourceProvider(IFallbackImageProvider imageProvider, IImageLoader imageLoader, IBumpMapTypeDetector bumpMapTypeDetector)
        {
            _imageProvider = imageProvider;
            _imageLoader = imageLoader;
            _bumpMapTypeDetector = bumpMapTypeDetector;
        }


        public TextureSource GetSourceFromFile(string sourceFile, bool isEmbedded)
        {
            SKBitmap? sourceImage;

            // Convert to PNG if unsupported format
            if (_imageLoader.IsImageFormatUnsupported(sourceFile))
            {
                (sourceFile, var bytes) = _imageLoader.ConvertToPng(sourceFile);
                // The deconstruction replaced sourceFile with the converted path, so the bump type
                // is detected on the PNG and the returned source names it.
                sourceImage = SKBitmap.Decode(bytes);
            }
            else if (!_imageLoader.TryLoadImage(sourceFile, out sourceImage))
            {
                var fallbackImage = _imageProvider.LoadFallbackImage();
                return new TextureSource(sourceFile, fallbackImage, false);
            }

            // Only RGB bump maps are converted here; other kinds keep the pixel format they were
            // loaded with.
            if (_bumpMapTypeDetector.DetectBumpMapType(sourceFile) == BumpMapKind.Rgb)
            {
                sourceImage = sourceImage.Copy(SKColorType.Gray8);
            }

            return new TextureSource(sourceFile, sourceImage, isEmbedded);
        }
        public TextureSource GetSourceFromTextureSlot(TextureSlotBase sourceSlot)
        {
            if (sourceSlot.OriginalImage is null)
            {
                return TextureSource.Empty;
            }
            // Try convert the rgba bump map to a gray-scale image
            var image = sourceSlot.OriginalImage.Copy(SKColorType.Gray8);
            return new TextureSource(sourceSlot.FilePath, image, sourceSlot.IsEmbedded);
        }
    }
}
