/*
 * Result of validating a texture filename, with its error status.
 */
namespace Eltador.ViewModels.Materials.Textures;

public interface IFilenameValidationResult
{
    string Filename { get; }
    bool IsValid { get;  }

    FileNameErrorStatus FileNameErrorStatus { get; }
}
