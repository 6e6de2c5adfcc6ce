/*
 * Rewrites an exported material whose mask slot names the same file as its diffuse slot. The
 * diffuse image is decoded and reduced to a single-channel mask. The mask is saved as a PNG under
 * a random temporary name, and the material's mask slot is pointed at that file. Materials with
 * distinct or empty paths pass through untouched.
 */
using System.IO;
using Eltador.FileSystem;
using Eltador.IO;
using Eltador.Materials;
using Eltador.RendererApi;
using SkiaSharp;

namespace Eltador.ViewModels.Materials.Textures
{
	public sealed class LegacyTextureMaskExtraction : ILegacyTextureMaskExtraction
	{
		private readonly IAlphaMaskExtractor _alphaMaskExtractor;

		private readonly IFileSystemProvider _fileSystemProvider;

		public LegacyTextureMaskExtraction(IAlphaMaskExtractor alphaMaskExtractor, IFileSystemProvider fileSystemProvider)
		{
			_alphaMaskExtractor = alphaMaskExtractor;
			_fileSystemProvider = fileSystemProvider;
		}

		public void ExtractMask(ExportedMaterial exportedMaterial)
		{
			if (RequiresMaskExtraction(exportedMaterial))
			{
				using SKBitmap bitmapSource = SKBitmap.Decode(exportedMaterial.Texture.DiffuseTexture.File);
				// A file Skia cannot decode leaves the material as it was.
				if (bitmapSource == null)
				{
					return;
				}
				using SKBitmap maskBitmap = _alphaMaskExtractor.ExtractAlphaChannelImage(bitmapSource) ?? bitmapSource.Copy(SKColorType.Gray8);
				string tempPath = TempPath.GetTempPath();
				string randomFileName = Path.GetRandomFileName();
				string maskFilePath = Path.ChangeExtension(Path.Combine(tempPath, randomFileName), ".png");
				using Stream wstream = _fileSystemProvider.OpenWrite(maskFilePath);
				maskBitmap.Encode(wstream, SKEncodedImageFormat.Png, 100);
				TextureSlotParams maskTexture = TextureSlotParams.Default;
				maskTexture.File = maskFilePath;
				// The old mask slot's transformation is kept, so only the file changes.
				maskTexture.Transformation = exportedMaterial.Texture.MaskTexture.Transformation;
				// The texture is read, changed and assigned back so the new mask slot reaches the
				// material.
				TextureParams texture = exportedMaterial.Texture;
				texture.MaskTexture = maskTexture;
				exportedMaterial.Texture = texture;
			}
		}

		private static bool RequiresMaskExtraction(ExportedMaterial exportedMaterial)
		{
			if (!string.IsNullOrEmpty(exportedMaterial.Texture.DiffuseTexture.File))
			{
				return exportedMaterial.Texture.DiffuseTexture.File == exportedMaterial.Texture.MaskTexture.File;
			}
			return false;
		}
	}
}
