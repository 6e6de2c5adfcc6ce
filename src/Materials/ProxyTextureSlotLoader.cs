/*
 * Converts exchangeable-material textures to editor texture slots and back. LoadIntoSlot fills a
 * slot from an ImageTexture or VideoTexture, and ExtractTextureFrom rebuilds a texture from the
 * slot's settings and its recorded original sources. BindTo subscribes OnTextureChanged to a
 * slot's OriginalImage changes, so later image changes replace those recorded sources. The
 * _isLoading flag makes that handler ignore changes raised while a load is running. A single _slot
 * value is shared by every slot bound to one loader: the last load or change sets it, and
 * extraction stamps it onto the texture.
 */
using System;
using System.IO;
using Eltador.Cad.Materials;
using Eltador.FileFormats.ExchangeableMaterials;
using Eltador.FileSystem;
using Eltador.Materials.Textures;
using Eltador.ViewModels.Materials.ExchangeableExport;
using Eltador.ViewModels.Materials.Textures;
using Eltador.ViewModels.Renderer;
using SkiaSharp;
using TextureSource = Eltador.ViewModels.Materials.Textures.TextureSource;

namespace Eltador.ViewModels.Materials
{
	public class ProxyTextureSlotLoader
	{
		public ProxyTextureSlotLoader(
			IExchangeableMaterialExporter materialExporter,
			IFileSystemProvider fileSystemProvider,
			IImageLoader imageLoader,
			IAlphaMaskExtractor alphaMaskExtractor)
		{
			_materialExporter = materialExporter;
			_fileSystemProvider = fileSystemProvider;
			_imageLoader = imageLoader;
			_alphaMaskExtractor = alphaMaskExtractor;
		}

		public void LoadIntoSlot(ImageTexture imageTexture, TextureSlotBase targetSlot)
		{
			// _isLoading is raised inside the slot's loading scope so OnTextureChanged ignores any
			// OriginalImage change the load triggers; otherwise the sources recorded at the end
			// would be replaced by file-path sources.
			using (targetSlot.CreateLoadingScope())
			{
				_isLoading = true;

				try
				{
					// Sources and texture are cleared first, so a null imageTexture leaves an
					// empty slot with no stale sources.
					targetSlot.OriginalTextureSource = null;
					targetSlot.OriginalVideoSource = null;

					targetSlot.RemoveTexture();

					if (imageTexture == null)
					{
						return;
					}

					// Only an ExplicitTransformation is copied into the slot; any other
					// transformation leaves the slot's transform settings as they were.
					if (imageTexture.Transformation is ExplicitTransformation explicitTransformation)
					{
						if (targetSlot is AlbedoAwareTextureSlot albedoAwareTextureSlot)
						{
							albedoAwareTextureSlot.UseAlbedoTransformation = false;
						}

						var decomposedTransformation =
							TextureTransformationHelper.DecomposeTransformation(explicitTransformation);
						var coordinateSystem = GetTextureCoordinateSystem(
							explicitTransformation.WorldCoordinateSystemType);

						targetSlot.ApplyInitialTransform(decomposedTransformation);
						targetSlot.CoordinateSystem = coordinateSystem;

						// Row 2 of the matrix holds the translation, with [2,0] as X and [2,1] as
						// Y; ExtractTextureFrom writes the offsets back into the same cells.
						targetSlot.OffsetX = explicitTransformation.Transformation[2, 0];
						targetSlot.OffsetY = explicitTransformation.Transformation[2, 1];
					}

					targetSlot.IsInverted.SerializedValue = imageTexture.IsInverted;
					// Texture brightness is scaled by 100 for the slot, so 0.75 becomes 75;
					// ExtractTextureFrom divides by 100 to reverse this.
					targetSlot.Brightness.SerializedValue = imageTexture.Brightness * 100;
					switch (imageTexture.ImageSource)
					{
						case FileContentTextureSource fileContentTextureSource:
						{
							// Embedded file content is decoded and processed for display, then
							// marked immutable and stored as an embedded texture under its
							// filename hint.
							var bitmap = SKBitmap.Decode(fileContentTextureSource.Content);
							var loadedBitmap = targetSlot.ProcessImageForDisplay(bitmap);
							loadedBitmap.SetImmutable();

							var textureSource = new TextureSource(fileContentTextureSource.FilenameHint, loadedBitmap, isEmbedded: true);
							targetSlot.SetTexture(textureSource);

							break;
						}
						case BitmapTextureSource bitmapTextureSource:
						{
							var bitmap = TextureConverter.ToBitmap(bitmapTextureSource);
							var loadedBitmap = targetSlot.ProcessImageForDisplay(bitmap);

							var textureSource = new TextureSource(bitmapTextureSource.FilenameHint, loadedBitmap, isEmbedded: true);
							targetSlot.SetTexture(textureSource);
							break;
						}
						// A file path is handed to the slot as is, and the slot loads it from
						// disk.
						case FilepathTextureSource filepathTextureSource:
							targetSlot.SetTexture(filepathTextureSource.Filepath);
							break;
						default:
							// Any other source type throws; the finally block still clears
							// _isLoading.
							throw new ArgumentOutOfRangeException(nameof(imageTexture.ImageSource));
					}

					// The incoming source is recorded only after SetTexture, so a later extraction
					// returns this source rather than anything derived from the loaded image.
					targetSlot.OriginalTextureSource = imageTexture.ImageSource;

					// The texture's slot kind is kept so ExtractTextureFrom can stamp it back onto
					// the rebuilt texture.
					_slot = imageTexture.Slot;
				}
				finally
				{
					_isLoading = false;
				}
			}
		}

		public void LoadIntoSlot(VideoTexture videoTexture, AlbedoTextureSlot targetSlot)
		{
			using (targetSlot.CreateLoadingScope())
			{
				_isLoading = true;

				try
				{
					targetSlot.OriginalTextureSource = null;
					targetSlot.OriginalVideoSource = null;
					// Videos only go into albedo slots, so the shared slot kind is fixed to
					// Albedo.
					_slot = SlotSource.Albedo;

					targetSlot.RemoveTexture();

					if (videoTexture.Transformation is ExplicitTransformation explicitTransformation)
					{
						var decomposedTransformation =
							TextureTransformationHelper.DecomposeTransformation(explicitTransformation);
						var coordinateSystem = GetTextureCoordinateSystem(
							explicitTransformation.WorldCoordinateSystemType);

						targetSlot.ApplyInitialTransform(decomposedTransformation);
						targetSlot.CoordinateSystem = coordinateSystem;

						targetSlot.OffsetX = explicitTransformation.Transformation[2, 0];
						targetSlot.OffsetY = explicitTransformation.Transformation[2, 1];
					}

					// The thumbnail source decides which image is shown. The texture is always
					// named after the video file and is never marked embedded.
					switch (videoTexture.ThumbnailSource)
					{
						case FileContentTextureSource fileContentTextureSource:
						{
							var bitmap = SKBitmap.Decode(fileContentTextureSource.Content);
							bitmap.SetImmutable();

							targetSlot.SetTexture(new TextureSource(
								videoTexture.VideoSource.Filepath,
								bitmap,
								isEmbedded: false));

							// Recording both sources makes ExtractTextureFrom rebuild a
							// VideoTexture rather than an ImageTexture.
							targetSlot.OriginalTextureSource = videoTexture.ThumbnailSource;
							targetSlot.OriginalVideoSource = videoTexture.VideoSource;
							return;
						}
						case BitmapTextureSource bitmapTextureSource:
						{
							var bitmap = TextureConverter.ToBitmap(bitmapTextureSource);

							targetSlot.SetTexture(new TextureSource(
								videoTexture.VideoSource.Filepath,
								bitmap,
								isEmbedded: false));

							targetSlot.OriginalTextureSource = videoTexture.ThumbnailSource;
							targetSlot.OriginalVideoSource = videoTexture.VideoSource;
							return;
						}
						case FilepathTextureSource filepathTextureSource:
						{
							// If the thumbnail file cannot be loaded, the slot loads the video
							// path itself. The resulting OriginalImage is then written as a PNG,
							// and that file becomes the thumbnail source.
							if (!_imageLoader.TryLoadImage(filepathTextureSource.Filepath, out SKBitmap? bitmap))
							{
								LoadVideoThumbnailIntoOriginalImage(targetSlot, videoTexture.VideoSource.Filepath);
								targetSlot.OriginalTextureSource = WriteOriginalImageIntoTextureDirectory(targetSlot);
							}
							else
							{
								targetSlot.SetTexture(new TextureSource(
									videoTexture.VideoSource.Filepath,
									bitmap!,
									isEmbedded: false));

								targetSlot.OriginalTextureSource = videoTexture.ThumbnailSource;
							}

							targetSlot.OriginalVideoSource = videoTexture.VideoSource;
							return;
						}
						// With no thumbnail at all, the same fallback applies. It relies on
						// SetTexture with the video path having filled OriginalImage.
						case null:
							LoadVideoThumbnailIntoOriginalImage(targetSlot, videoTexture.VideoSource.Filepath);
							targetSlot.OriginalTextureSource = WriteOriginalImageIntoTextureDirectory(targetSlot);

							targetSlot.OriginalVideoSource = videoTexture.VideoSource;
							return;
						default:
							throw new ArgumentOutOfRangeException(nameof(videoTexture), "Invalid thumbnail source");
					}
				}
				finally
				{
					_isLoading = false;
				}
			}
		}

		public Texture? ExtractTextureFrom(TextureSlotBase originSlot)
		{
			// A disabled slot, or one with no file path, yields no texture.
			if (!originSlot.IsEnabled.ActiveValue || string.IsNullOrEmpty(originSlot.FilePath))
			{
				return null;
			}

			Transformation transformation;

			if (originSlot.HasImplicitTransformation)
			{
				transformation = new ImplicitTransformation();
			}
			else
			{
				// The explicit matrix is rebuilt from the slot's width, height and rotation, and
				// the offsets go into row 2 as they did on load.
				var dmat = TextureTransformationHelper.GetTransformationDouble(
					originSlot.Width,
					originSlot.Height,
					originSlot.Rotation);

				dmat[2, 0] = originSlot.OffsetX;
				dmat[2, 1] = originSlot.OffsetY;

				var coordinateSystem = GetWorldCoordinateSystem(originSlot.CoordinateSystem);

				transformation = new ExplicitTransformation
				{
					Transformation = dmat,
					WorldCoordinateSystemType = coordinateSystem,
				};
			}

			Texture imageTexture;

			// A recorded video source turns the result into a VideoTexture whose thumbnail is the
			// recorded texture source.
			if (originSlot.OriginalVideoSource == null)
			{
				imageTexture = new ImageTexture
				{
					ImageSource = originSlot.OriginalTextureSource,
					Transformation = transformation,
				};
			}
			else
			{
				imageTexture = new VideoTexture
				{
					ThumbnailSource = originSlot.OriginalTextureSource,
					VideoSource = originSlot.OriginalVideoSource,
					Transformation = transformation,
				};
			}

			// _slot is loader-wide, so this is the kind set by the most recent load or
			// OriginalImage change on any bound slot.
			imageTexture.Slot = _slot;
			imageTexture.Brightness = originSlot.Brightness.ActiveValue / 100;
			imageTexture.IsInverted = originSlot.IsInverted.ActiveValue;

			return imageTexture;
		}

		/// <summary>
		/// Mirrors GetWorldCoordinateSystem case for case; any other value throws
		/// NotSupportedException.
		/// </summary>
		private static TextureCoordinateSystem GetTextureCoordinateSystem(WorldCoordinateSystemType coordinateSystem)
		{
			switch (coordinateSystem)
			{
				case WorldCoordinateSystemType.ObjectSpace:
					return TextureCoordinateSystem.Object;
				case WorldCoordinateSystemType.WorldPlane:
					return TextureCoordinateSystem.WorldPlane;
				case WorldCoordinateSystemType.WorldBox:
					return TextureCoordinateSystem.WorldBox;
				default:
					throw new NotSupportedException();
			}
		}

		private static WorldCoordinateSystemType GetWorldCoordinateSystem(TextureCoordinateSystem coordinateSystem)
		{
			switch (coordinateSystem)
			{
				case TextureCoordinateSystem.Object:
					return WorldCoordinateSystemType.ObjectSpace;
				case TextureCoordinateSystem.WorldPlane:
					return WorldCoordinateSystemType.WorldPlane;
				case TextureCoordinateSystem.WorldBox:
					return WorldCoordinateSystemType.WorldBox;
				default:
					throw new NotSupportedException();
			}
		}

		/// <summary>
		/// Runs for OriginalImage changes registered by BindTo. When the image is cleared, both
		/// recorded sources are cleared too.
		/// </summary>
		private void OnTextureChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (_isLoading)
			{
				return;
			}

			// The cast holds because BindTo only registers TextureSlotBase instances.
			var slotModel = (TextureSlotBase)sender!;

			if (slotModel.OriginalImage == null)
			{
				slotModel.OriginalTextureSource = null;
				slotModel.OriginalVideoSource = null;
				return;
			}

			switch (slotModel)
			{
				// An albedo slot holding video gets its current image saved as a PNG thumbnail,
				// and its FilePath becomes the video source.
				case AlbedoTextureSlot albedoTextureSlot when albedoTextureSlot.HoldsVideoTexture:
					slotModel.OriginalTextureSource = WriteOriginalImageIntoTextureDirectory(slotModel);
					slotModel.OriginalVideoSource = new FilepathTextureSource
					{
						Filepath = slotModel.FilePath,
					};
					_slot = SlotSource.None;
					return;
				// A mask image that has an alpha channel marks the shared slot kind as
				// TransparencyMap; any other image sets it to None.
				case MaskTextureSlot when _alphaMaskExtractor.HasAlphaChannel(slotModel.OriginalImage):
					slotModel.OriginalTextureSource = new FilepathTextureSource
					{
						Filepath = slotModel.FilePath,
					};
					slotModel.OriginalVideoSource = null;
					_slot = SlotSource.TransparencyMap;
					return;
				default:
					slotModel.OriginalTextureSource = new FilepathTextureSource
					{
						Filepath = slotModel.FilePath,
					};
					slotModel.OriginalVideoSource = null;
					_slot = SlotSource.None;
					break;
			}
		}

		private static void LoadVideoThumbnailIntoOriginalImage(
			AlbedoTextureSlot textureSlot,
			string videoFilepath)
		{
			textureSlot.SetTexture(videoFilepath);
		}

		private FilepathTextureSource WriteOriginalImageIntoTextureDirectory(TextureSlotBase textureSlot)
		{
			// The image is encoded as PNG at quality 100. The slot's file name keeps its stem with
			// the PNG extension, and the helper places it under the exporter's imported-textures
			// path based on name and data; the second tuple value is not used.
			var textureData = textureSlot.OriginalImage!.Encode(SKEncodedImageFormat.Png, 100).ToArray();
			var filename = Path.ChangeExtension(
				Path.GetFileName(textureSlot.FilePath),
				FileFormat.Png.Extension);
			var (texturePathAndHash, _) = ExchangeableMaterialTextureFilesHelper.GetTexturePathAndHash(
				_materialExporter.ImportedTexturesPath,
				filename,
				textureData);

			// The target directory is created before writing, so the write does not fail on a
			// missing folder.
			_fileSystemProvider.CreateDirectory(Path.GetDirectoryName(texturePathAndHash));

			// NOTE: write file
			_fileSystemProvider.WriteAllBytes(texturePathAndHash, textureData);

			return new FilepathTextureSource
			{
				Filepath = texturePathAndHash,
			};
		}

		private readonly IExchangeableMaterialExporter _materialExporter;
		private readonly IFileSystemProvider _fileSystemProvider;
		private readonly IImageLoader _imageLoader;
		private readonly IAlphaMaskExtractor _alphaMaskExtractor;
		/// <summary>
		/// The slot kind shared by all bound slots; it is written by loads and OriginalImage
		/// changes and read by ExtractTextureFrom.
		/// </summary>
		private SlotSource _slot;
		/// <summary>
		/// True only while a LoadIntoSlot call runs; it tells OnTextureChanged to ignore changes.
		/// </summary>
		private bool _isLoading;

		/// <summary>
		/// Registers a weak subscription filtered to OriginalImage, so only changes to that
		/// property reach OnTextureChanged.
		/// </summary>
		public void BindTo(TextureSlotBase textureSlot) =>
			PropertyChangedWeakEventManager.AddHandler(
				textureSlot,
				OnTextureChanged,
				this,
				nameof(textureSlot.OriginalImage));
	}
}
