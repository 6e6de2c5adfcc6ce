/*
 * Describes a collaboration issue that raises change notifications and reports validation errors.
 * It has read-only identity and authorship next to editable content, and a validator is attached
 * through SetValidator.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;

namespace Eltador.ViewModels.Collaboration;

public interface ICollaborationIssue : INotifyPropertyChanged, INotifyDataErrorInfo
{
    int Id { get; }
    Guid ExternalGuid { get; }
    DateTimeOffset CreationDate { get; }
    string Author { get; }
    CollaborationIssueCommentCollection Comments { get; }

    string Title { get; set; }
    string Description { get; set; }
    CollaborationIssueState State { get; set; }
    IViewport DefaultViewport { get; set; }
    DateTimeOffset LastModified { get; }

    void CopyFrom(ICollaborationIssue other);
    void Touch();
    void RefreshLastModifiedDate();
    void SetValidator(ICollaborationIssueValidator validator);

    /// <summary>
    /// This has the same name and parameter as the untyped INotifyDataErrorInfo.GetErrors, so an
    /// implementer must provide one of the two explicitly.
    /// </summary>
    IEnumerable<CollaborationPropertyValidationResult> GetErrors(string propertyName);
    IEnumerable<CollaborationPropertyValidationResult> GetAllErrors();
}
