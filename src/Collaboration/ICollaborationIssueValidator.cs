/*
 * Checks one named property of an issue and returns its validation result.
 */
namespace Eltador.ViewModels.Collaboration;

public interface ICollaborationIssueValidator
{
    CollaborationPropertyValidationResult Validate(ICollaborationIssue issue, string propertyName);
}
