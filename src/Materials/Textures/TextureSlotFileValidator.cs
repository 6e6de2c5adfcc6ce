/*
 * Checks a chosen texture file by extension, and for video files also asks the video texture
 * handler. It returns the base file name with either a valid result or UnsupportedFormat.
 */
using Eltador.Materials.Textures;

namespace Eltador.ViewModels.Materials.Textures
{
	public class TextureSlotFileValidator : ITextureSlotFileValidator
	{
		private readonly IVideoTextureHandler _videoTextureHandler;

		public TextureSlotFileValidator(IVideoTextureHandler videoTextureHandler)
		{
			_videoTextureHandler = videoTextureHandler;
		}

		public virtual IFilenameValidationResult Validate(string filePath)
		{
			FilenameValidationResult filenameValidationResult = new FilenameValidationResult
			{
				Filename = System.IO.Path.GetFileNameWithoutExtension(filePath),
				IsValid = true,
				FileNameErrorStatus = FileNameErrorStatus.None
			};
			// Because of the short-circuit, an unsupported extension fails first, and the handler
			// is consulted only for files with a video extension.
			if (!TextureFileExtensions.HasSupportedExtension(filePath) || (TextureFileExtensions.IsVideoTextureFile(filePath) && !_videoTextureHandler.ValidateVideoTexture(filePath)))
			{
				filenameValidationResult.IsValid = false;
				filenameValidationResult.FileNameErrorStatus = FileNameErrorStatus.UnsupportedFormat;
			}
			return filenameValidationResult;
		}
	}
}
