namespace Eltador.ViewModels.Collaboration;

public class EmbeddedIssueValidator : ICollaborationIssueValidator
{
    public CollaborationPropertyValidationResult Validate(
        ICollaborationIssue issue,
        string propertyName
    )
    {
        // platform validation should remain basic just to ensure required fields are filled

        if (propertyName == nameof(ICollaborationIssue.Title))
        {
            return !string.IsNullOrEmpty(issue.Title)
                ? CollaborationPropertyValidationResult.RequiredValid
                : CollaborationPropertyValidationResult.RequiredEmpty;
        }

        return null;
    }
}
