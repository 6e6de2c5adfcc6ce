/*
 * Turns a file path or another slot into a TextureSource for the albedo slot. Videos are
 * represented by a generated thumbnail. Formats the image loader cannot read directly are
 * converted to PNG. Other files are loaded, and the fallback image takes the place of any that
 * fail.
 */
using Eltador.IO;
using Eltador.Materials.Textures;
using SkiaSharp;

namespace Eltador.ViewModels.Materials.Textures.TextureSourceProvider
{
	public class AlbedoTextureSourceProvider : ITextureSourceProvider
	{
		private readonly IFallbackImageProvider _imageProvider;

		private readonly IImageLoader _imageLoader;

		private readonly IVideoTextureHandler _videoTextureHandler;

		public AlbedoTextureSourceProvider(IFallbackImageProvider imageProvider, IImageLoader imageLoader, IVideoTextureHandler videoTextureHandler)
		{
			_imageProvider = imageProvider;
			_imageLoader = imageLoader;
			_videoTextureHandler = videoTextureHandler;
		}

		public TextureSource GetSourceFromFile(string sourceFile, bool isEmbedded)
		{
			if (TextureFileExtensions.IsVideoTextureFile(sourceFile))
			{
				string thumbnailSource = sourceFile;
				// Without a thumbnail, the video path itself goes to the image loader; the source
				// keeps the video path and is never embedded.
				if (_videoTextureHandler.TryGenerateVideoThumbnail(sourceFile, out string tempThumbFile))
				{
					thumbnailSource = tempThumbFile;
				}
				TryLoadBitmapSourceOrFallback(thumbnailSource, out var thumbnail);
				return new TextureSource(sourceFile, thumbnail, isEmbedded: false);
			}
			if (_imageLoader.IsImageFormatUnsupported(sourceFile))
			{
				(string, byte[]) converted = _imageLoader.ConvertToPng(sourceFile);
				string convertedFile = converted.Item1;
				byte[] pngData = converted.Item2;
				return new TextureSource(convertedFile, SKBitmap.Decode(pngData), isEmbedded);
			}
			bool loaded = TryLoadBitmapSourceOrFallback(sourceFile, out var bitmapSource);
			// A file counts as embedded only if it actually loaded, so a fallback image is never
			// marked embedded.
			return new TextureSource(sourceFile, bitmapSource, isEmbedded && loaded);
		}

		private bool TryLoadBitmapSourceOrFallback(string file, out SKBitmap bitmapSource)
		{
			if (_imageLoader.TryLoadImage(file, out bitmapSource))
			{
				return true;
			}
			bitmapSource = _imageProvider.LoadFallbackImage();
			return false;
		}

		public TextureSource GetSourceFromTextureSlot(TextureSlotBase sourceSlot)
		{
			if (sourceSlot.OriginalImage == null)
			{
				return TextureSource.Empty;
			}
			// Reuses the other slot's path, bitmap object and embedded flag; a slot without an
			// image gives the empty source.
			return new TextureSource(sourceSlot.FilePath, sourceSlot.OriginalImage, sourceSlot.IsEmbedded);
		}
	}
}
