/*
 * Immutable bundle of a texture's file path, decoded bitmap and embedded flag, passed from source
 * providers to slots.
 */
using SkiaSharp;

namespace Eltador.ViewModels.Materials.Textures
{
	public class TextureSource
	{
		/// <summary>
		/// Shared instance with null path and image, used to clear a slot.
		/// </summary>
		public static TextureSource Empty { get; } = new TextureSource();

		public string FilePath { get; }

		public SKBitmap Image { get; }

		public bool IsEmbedded { get; }

		private TextureSource()
		{
		}

		public TextureSource(string filePath, SKBitmap image, bool isEmbedded)
		{
			FilePath = filePath;
			Image = image;
			IsEmbedded = isEmbedded;
		}
	}
}
