/*
 * Validates a texture file path and returns a filename validation result.
 */
namespace Eltador.ViewModels.Materials.Textures;

public interface ITextureSlotFileValidator
{
    IFilenameValidationResult Validate(string filePath);
}
