/*
 * Loads a material's transparency settings into the transparency view model's values and mask
 * slot, and writes them back. LoadMaterial resets every value to its default, then picks the
 * settings from the material type, and Apply chooses how to load them by settings subtype. Mask
 * images go through the shared ProxyTextureSlotLoader, which the constructor binds to the mask
 * slot so later image changes update its recorded sources. UpdateMaterial extracts the mask
 * texture and rebuilds settings from HasTransparency, IsSolidGlass and whether a texture exists.
 */
namespace Eltador.ViewModels.Materials
{
	using System.Diagnostics.CodeAnalysis;
	using Eltador.Cad.Materials;
	using Eltador.ExtensionMethods;
	using Eltador.Materials;
	using Eltador.RendererApi;
	using Eltador.ViewModels.Materials.Textures;

	/// <summary>
	/// 	This is a proxy class used to wrap the <see cref="TransparencyMaterialViewModel" />.
	/// 	When the bundle features are disabled, this class is used instead to provide data loading and extraction
	/// 	for the material models.
	/// </summary>
	[ExcludeFromCodeCoverage]
	public sealed class ProxyTransparencyMaterialViewModel : TransparencyMaterialViewModel, IMaterialViewModel
	{
		private readonly ProxyTextureSlotLoader _textureSlotLoader;

		public ProxyTransparencyMaterialViewModel(
			MaskTextureSlot textureSlot,
			ProxyTextureSlotLoader textureSlotLoader)
			: base(textureSlot)
		{
			_textureSlotLoader = textureSlotLoader;
			textureSlotLoader.BindTo(textureSlot);
		}

		public void LoadMaterial(Material material)
		{
			// Defaults are set before Apply, so a material without transparency settings, or of an
			// unlisted type, keeps them.
			IsSolidGlass.SerializedValue = false;
			HasTransparency.SerializedValue = false;
			Opacity.SerializedValue = MaterialDefaults.Opacity;
			TintColor.SerializedValue = MaterialDefaults.TintColor;
			IndexOfRefraction.SerializedValue = 1.5;
			MaskTexture.RemoveTexture();

			switch (material)
			{
				case DefaultMaterial defaultMaterial:
					Apply(defaultMaterial.Transparency);
					break;
				case SelfIlluminatedMaterial selfIlluminatedMaterial:
					Apply(selfIlluminatedMaterial.Transparency);
					break;
				case FoliageMaterial foliageMaterial:
					Apply(foliageMaterial.Transparency);
					break;
				case GlassMaterial glassMaterial:
					Apply(glassMaterial.Transparency);
					break;
			}

			// Without transparency, opacity is forced to 0 after Apply. For example, alpha
			// settings with opacity 1.0 give HasTransparency false and end with Opacity 0.
			if (!HasTransparency.SerializedValue)
			{
				Opacity.SerializedValue = 0.0;
			}
		}

		private void Apply(TransparencySettings? transparencySettings)
		{
			using (MaskTexture.CreateLoadingScope())
			{
				switch (transparencySettings)
				{
					// Frosted-glass and transparency-texture settings are passed to ApplyAlpha, so
					// both are alpha settings. Their cases must stay above the plain alpha case,
					// which would otherwise catch them.
					case FrostedGlassTransparencySettings frostedGlass:
						ApplyAlpha(frostedGlass);
						IsSolidGlass.SerializedValue = true;
						break;
					case TransparencyTextureTransparencySettings transparencyTexture:
						ApplyAlpha(transparencyTexture);
						_textureSlotLoader.LoadIntoSlot(transparencyTexture.TransparencyTexture, MaskTexture);
						break;
					case AlphaTransparencySettings alpha:
						ApplyAlpha(alpha);
						break;
					case MaskTextureTransparencySettings maskTexture:
						_textureSlotLoader.LoadIntoSlot(maskTexture.MaskTexture, MaskTexture);
						break;
				}
			}
		}

		private void ApplyAlpha(AlphaTransparencySettings alphaTransparencySettings)
		{
			// NOTE: Anything below 1.0 opacity is considered to have transparency.
			HasTransparency.SerializedValue = alphaTransparencySettings.Opacity < 1.0;
			Opacity.SerializedValue = alphaTransparencySettings.Opacity;
			TintColor.SerializedValue = alphaTransparencySettings.TintColor.ToColor();
			IndexOfRefraction.SerializedValue = alphaTransparencySettings.RefractiveIndex;
		}

		public void UpdateMaterial(Material material)
		{
			// The cast expects the mask slot to yield an ImageTexture or null.
			var imageTexture = (ImageTexture?)_textureSlotLoader.ExtractTextureFrom(MaskTexture);

			switch (material)
			{
				case DefaultMaterial defaultMaterial:
					defaultMaterial.Transparency = ExtractTransparencySettings(imageTexture);
					break;
				case SelfIlluminatedMaterial selfIlluminatedMaterial:
					selfIlluminatedMaterial.Transparency =
						ExtractMaskTextureTransparencySettings(imageTexture);
					break;
				case FoliageMaterial foliageMaterial:
					foliageMaterial.Transparency = ExtractMaskTextureTransparencySettings(imageTexture);
					break;
			}
		}

		private static MaskTextureTransparencySettings? ExtractMaskTextureTransparencySettings(
			ImageTexture? imageTexture)
		{
			return imageTexture is null
				? null
				: new MaskTextureTransparencySettings
				{
					MaskTexture = imageTexture,
				};
		}

		private TransparencySettings? ExtractTransparencySettings(ImageTexture? imageTexture)
		{
			// Without transparency, only a mask texture is kept, and an empty slot gives null
			// settings.
			if (!HasTransparency.ActiveValue)
			{
				return ExtractMaskTextureTransparencySettings(imageTexture);
			}

			AlphaTransparencySettings transparencySettings;

			// Solid glass takes precedence over a texture; with neither, plain alpha settings are
			// used. All three then receive tint, opacity and refractive index.
			if (IsSolidGlass.ActiveValue)
			{
				transparencySettings = new FrostedGlassTransparencySettings();
			}
			else if (imageTexture is not null)
			{
				transparencySettings = new TransparencyTextureTransparencySettings
				{
					TransparencyTexture = imageTexture,
				};
			}
			else
			{
				transparencySettings = new AlphaTransparencySettings();
			}

			transparencySettings.TintColor = TintColor.ActiveValue.ToColorSource();
			transparencySettings.Opacity = Opacity.ActiveValue;
			transparencySettings.RefractiveIndex = IndexOfRefraction.ActiveValue;

			return transparencySettings;
		}
	}
}
