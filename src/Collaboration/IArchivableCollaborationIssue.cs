namespace Eltador.ViewModels.Collaboration;

/// <summary>
///     Represents collaboration issue which can be archived (versus the one that can be deleted).
/// </summary>
public interface IArchivableCollaborationIssue : ICollaborationIssue
{
    /// <summary>
    /// Archived issues are kept rather than deleted.
    /// </summary>
    bool IsArchived { get; }
}
