/*
 * Outcome of texture filename validation; None means there is no error.
 */
namespace Eltador.ViewModels.Materials.Textures;

public enum FileNameErrorStatus
{
    None,
    FilenameAlreadyExists,
    UnsupportedFormat,
}
