/*
 * Produces the mask texture source for an image file or an existing texture slot. Files go through
 * the same load steps as the other texture kinds: PNG conversion for unsupported formats, and the
 * fallback image, marked as not embedded, when loading fails. The alpha channel of the loaded
 * image is extracted as the mask. When the extractor returns null, an 8-bit gray copy of the image
 * is used instead. Slots without an original image give the empty source.
 */
#nullable enable
using SkiaSharp;

namespace Eltador.ViewModels.Materials.Textures.TextureSourceProvider
{
    public class MaskTextureSourceProvider : ITextureSourceProvider
    {
        private readonly IFallbackImageProvider _imageProvider;
        private readonly IImageLoader _imageLoader;
        private readonly IAlphaMaskExtractor _alphaMaskExtractor;

        public MaskTextureSourceProvider(IFallbackImageProvider imageProvider, IImageLoader imageLoader, IAlphaMaskExtractor alphaMaskExtractor)
        {
            _imageProvider = imageProvider;
            _imageLoader = imageLoader;
            _alphaMaskExtractor = alphaMaskExtractor;
        }

        public TextureSource GetSourceFromFile(string sourceFile, bool isEmbedded)
        {
            SKBitmap? sourceImage;

            // Convert to PNG if unsupported format
            if (_imageLoader.IsImageFormatUnsupported(sourceFile))
            {
                (sourceFile, var bytes) = _imageLoader.ConvertToPng(sourceFile);
                // Decoding uses the converted bytes, and the returned source names the converted
                // path.
                sourceImage = SKBitmap.Decode(bytes);
            }
            else if (!_imageLoader.TryLoadImage(sourceFile, out sourceImage))
            {
                var fallbackImage = _imageProvider.LoadFallbackImage();
                return new TextureSource(sourceFile, fallbackImage, false);
            }

            // A null result means no alpha channel could be taken from the image, which leads to
            // the gray copy below.
            var alphaChannelImage = _alphaMaskExtractor.ExtractAlphaChannelImage(sourceImage);
            if (alphaChannelImage is not null)
            {
                return new TextureSource(sourceFile, alphaChannelImage, isEmbedded);
            }

            // If it's not possible to extract the alpha channel, just convert it to opaque
            var image = sourceImage.Copy(SKColorType.Gray8);
            return new TextureSource(sourceFile, image, isEmbedded);
        }

        /// <summary>
        /// Like the file path, this method falls back to a gray copy of the image when no alpha
        /// is extracted.
        /// </summary>
        public TextureSource GetSourceFromTextureSlot(TextureSlotBase sourceSlot)
        {
            if (sourceSlot.OriginalImage is null)
            {
                return TextureSource.Empty;
            }
            var alphaChannelImage = _alphaMaskExtractor.ExtractAlphaChannelImage(sourceSlot.OriginalImage);
            return new TextureSource(sourceSlot.FilePath, alphaChannelImage ?? sourceSlot.OriginalImage.Copy(SKColorType.Gray8), sourceSlot.IsEmbedded);
        }
    }
}
