/*
 * Plain settable holder for a file name, its validity and its error status.
 */
namespace Eltador.ViewModels.Materials.Textures;   

public class FilenameValidationResult : IFilenameValidationResult
{
    public string Filename { get; set; }

    public bool IsValid { get; set; }
    public FileNameErrorStatus FileNameErrorStatus { get; set; }
}
