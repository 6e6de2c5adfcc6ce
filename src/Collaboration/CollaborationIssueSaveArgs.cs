namespace Eltador.ViewModels.Collaboration;

/// <summary>
/// A mutable struct: copies do not share changes made to their properties.
/// </summary>
public struct CollaborationIssueSaveArgs
{
    public ICollaborationIssue Issue { get; set; }
    public string Username { get; set; }
    public string Comment { get; set; }
    /// <summary>
    /// The stored issue that <see cref="Issue"/> is an edited copy of; null for a new issue.
    /// </summary>
    public ICollaborationIssue PreviousIssue { get; set; }
}
