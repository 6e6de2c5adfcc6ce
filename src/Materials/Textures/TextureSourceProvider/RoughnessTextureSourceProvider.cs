/*
 * Produces the roughness texture source for an image file or a texture slot by reducing the image
 * to an 8-bit gray copy. Unsupported formats are first converted to PNG, and the PNG path then
 * names the source. A file that fails to load yields the fallback image, marked as not embedded
 * and left in its own format. Slots without an original image give the empty source.
 */
#nullable enable

using SkiaSharp;

namespace Eltador.ViewModels.Materials.Textures.TextureSourceProvider
{
    public class RoughnessTextureSourceProvider : ITextureSourceProvider
    {
        private readonly IFallbackImageProvider _imageProvider;
        private readonly IImageLoader _imageLoader;

        public RoughnessTextureSourceProvider(IFallbackImageProvider imageProvider, IImageLoader imageLoader)
        {
            _imageProvider = imageProvider;
            _imageLoader = imageLoader;
        }

        public TextureSource GetSourceFromFile(string sourceFile, bool isEmbedded)
        {
            SKBitmap? sourceImage;

            // Convert to PNG if unsupported format
            if (_imageLoader.IsImageFormatUnsupported(sourceFile))
            {
                (sourceFile, var bytes) = _imageLoader.ConvertToPng(sourceFile);
                sourceImage = SKBitmap.Decode(bytes);
            }
            else if (!_imageLoader.TryLoadImage(sourceFile, out sourceImage))
            {
                var fallbackImage = _imageProvider.LoadFallbackImage();
                return new TextureSource(sourceFile, fallbackImage, false);
            }

            // Gray8 keeps one channel per pixel, so a color image loses its hue in this copy.
            var image = sourceImage.Copy(SKColorType.Gray8);
            return new TextureSource(sourceFile, image, isEmbedded);
        }

        public TextureSource GetSourceFromTextureSlot(TextureSlotBase sourceSlot)
        {
            if (sourceSlot.OriginalImage is null)
            {
                return TextureSource.Empty;
            }
            var image = sourceSlot.OriginalImage.Copy(SKColorType.Gray8);
            return new TextureSource(sourceSlot.FilePath, image, sourceSlot.IsEmbedded);
        }
    }
}
