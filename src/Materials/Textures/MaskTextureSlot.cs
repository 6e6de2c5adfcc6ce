/*
 * View model for the mask texture slot. It shows its image as a grayscale mask, records whether
 * the loaded image's alpha channel is entirely white, and turns alpha-only previews into opaque
 * gray ones. It builds on AlbedoAwareTextureSlot but switches the albedo option off. On
 * construction it registers itself with the shared slot collector under its own type.
 */
using Eltador.Cad;
using Eltador.IO;
using Eltador.Localization;
using Eltador.Materials;
using Eltador.ViewModels.Materials.Textures.TextureSourceProvider;
using SkiaSharp;

namespace Eltador.ViewModels.Materials.Textures
{
	public class MaskTextureSlot : AlbedoAwareTextureSlot
	{
		private readonly IAlphaMaskExtractor _alphaMaskExtractor;

		private bool _hasAllWhiteAlphaChannel;

		public bool HasAllWhiteAlphaChannel
		{
			get
			{
				return _hasAllWhiteAlphaChannel;
			}
			private set
			{
				SetProperty(ref _hasAllWhiteAlphaChannel, value, "HasAllWhiteAlphaChannel");
			}
		}

		public MaskTextureSlot(ITextureSlotCollector slotCollector, MaskTextureSourceProvider textureSourceProvider, IAlphaMaskExtractor alphaMaskExtractor, ITextureTransformationStyleProvider textureTransformationStyleProvider, IDataValidator dataValidator, ICadEnvironment cadEnvironment = null)
			: base(TextureSlotType.Mask, slotCollector, textureSourceProvider, textureTransformationStyleProvider, dataValidator, MaterialEditor.Mask_Title, cadEnvironment)
		{
			_alphaMaskExtractor = alphaMaskExtractor;
			// Masks never borrow the albedo image, so the option and its command are disabled.
			base.CanUseAlbedo = false;
			base.UseAlbedoCommand = null;
			base.SlotCollector.RegisterSlot(this);
		}

		public override SKBitmap ProcessImageForDisplay(SKBitmap image)
		{
			// The extracted alpha channel is preferred; a Gray8 copy of the colour data is used
			// when the extractor returns null.
			return _alphaMaskExtractor.ExtractAlphaChannelImage(image) ?? image.Copy(SKColorType.Gray8);
		}

		protected override void SetTextureData(TextureSource textureSource)
		{
			base.SetTextureData(textureSource);
			// Recomputed from the incoming image on every texture change.
			HasAllWhiteAlphaChannel = BitmapTools.HasAllWhiteAlphaChannel(textureSource.Image);
		}

		protected override SKBitmap CreatePreviewImage()
		{
			SKBitmap previewImage = base.CreatePreviewImage();
			if (previewImage != null && previewImage.ColorType == SKColorType.Alpha8)
			{
				// This 4×5 colour matrix copies alpha into red, green, blue and alpha. Drawing an
				// Alpha8 bitmap through it onto an opaque Gray8 target therefore shows the alpha
				// as gray levels.
				using (SKColorFilter colorFilter = SKColorFilter.CreateColorMatrix(new float[20]
				{
					0f, 0f, 0f, 1f, 0f, 0f, 0f, 0f, 1f, 0f,
					0f, 0f, 0f, 1f, 0f, 0f, 0f, 0f, 1f, 0f
				}))
				using (SKPaint paint = new SKPaint
				{
					ColorFilter = colorFilter
				})
				{
					SKBitmap target = new SKBitmap(previewImage.Width, previewImage.Height, SKColorType.Gray8, SKAlphaType.Opaque);
					using SKCanvas canvas = new SKCanvas(target);
					canvas.DrawBitmap(previewImage, 0f, 0f, paint);
					return target;
				}
			}
			return previewImage;
		}
	}
}
