/*
 * View model for the roughness texture slot. It registers itself with the slot collector under its
 * own type and shows its image in grayscale.
 */
using Eltador.Cad;
using Eltador.Localization;
using Eltador.Materials;
using Eltador.ViewModels.Materials.Textures.TextureSourceProvider;
using SkiaSharp;

namespace Eltador.ViewModels.Materials.Textures
{
	public class RoughnessTextureSlot : AlbedoAwareTextureSlot
	{
		public RoughnessTextureSlot(ITextureSlotCollector slotCollector, RoughnessTextureSourceProvider textureSourceProvider, ITextureTransformationStyleProvider textureTransformationStyleProvider, IDataValidator dataValidator, ICadEnvironment cadEnvironment = null)
			: base(TextureSlotType.Roughness, slotCollector, textureSourceProvider, textureTransformationStyleProvider, dataValidator, MaterialEditor.Reflections_Roughness_Name, cadEnvironment)
		{
			base.SlotCollector.RegisterSlot(this);
		}

		public override SKBitmap ProcessImageForDisplay(SKBitmap image)
		{
			// Colour channels are collapsed into a new single-channel gray bitmap for display.
			return image.Copy(SKColorType.Gray8);
		}
	}
}
