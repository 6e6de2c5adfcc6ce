namespace Eltador.ViewModels.Collaboration;

/// <summary>
/// A sort order that an issues provider can hand on to its source.
/// </summary>
public interface ICollaborationIssuesSortOption
{
}
