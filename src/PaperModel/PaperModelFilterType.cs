namespace Eltador.ViewModels.PaperModel;

/// <summary>
/// Whether the selected objects are the only ones shown as paper model (Include) or the ones
/// kept out of it (Exclude).
/// </summary>
public enum PaperModelFilterType
{
    Include,
    Exclude,
    Inclusion = Include,
    Exclusion = Exclude
}
