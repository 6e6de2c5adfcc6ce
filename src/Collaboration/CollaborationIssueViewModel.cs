/*
 * Wraps an issue for editing. The constructor records the passed issue's LastModified, gets a
 * working issue from the provider, and turns the working issue's property changes into
 * UnsavedChanges notifications. UnsavedChanges is true for a new issue, once the working issue's
 * timestamp moves past the recorded one, or while the comment text is not blank.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Eltador.Cad.Documents;

namespace Eltador.ViewModels.Collaboration
{
    public class CollaborationIssueViewModel : ObservableObject
    {
        private readonly DateTimeOffset _initialLastModifiedTime;
        private string _commentInputText;

        public ICollaborationIssue Issue { get; }

        public string CommentInputText
        {
            get => _commentInputText;
            set
            {
                // UnsavedChanges depends on this text, so its notification is raised only when
                // SetProperty reports a change.
                if (SetProperty(ref _commentInputText, value))
                    RaisePropertyChanged(nameof(UnsavedChanges));
            }
        }

        public bool CanBeEdited { get; }

        /// <summary>
        /// True when every reported error entry is valid, and also when GetAllErrors yields
        /// nothing.
        /// </summary>
        public bool IsValid => Issue.GetAllErrors().All(r => r.IsValid);

        public bool UnsavedChanges =>
            Issue.IsNewIssue() || Issue.LastModified > _initialLastModifiedTime ||
            !string.IsNullOrWhiteSpace(CommentInputText);

        public ICadDocument Document { get; }

        public ICollaborationSnapshotData CollaborationSnapshotData { get; }

        public string SaveButtonText => Issue.IsNewIssue()
            ? Localization.Miscellaneous.Generic_Create_Button
            : Localization.Miscellaneous.Generic_Save_Button;

        public CollaborationIssueViewModel(ICollaborationIssue collaborationIssue, ICollaborationIssuesProvider issuesProvider,
            ICollaborationIssueValidator issueValidator, ICollaborationSnapshotData collaborationSnapshotData)
        {
            CollaborationSnapshotData = collaborationSnapshotData;
            Document = issuesProvider.Document;
            if (collaborationIssue == null)
                throw new ArgumentNullException(nameof(collaborationIssue));

            // The timestamp is taken from the passed issue before CreateIssue. UnsavedChanges can
            // then compare the working issue against its starting point.
            _initialLastModifiedTime = collaborationIssue.LastModified;
            Issue = issuesProvider.CreateIssue(collaborationIssue);
            Issue.PropertyChanged += OnIssuePropertyChanged;

            // With a null validator, SetValidator is not called at all.
            if (issueValidator != null)
                Issue.SetValidator(issueValidator);

            // Only an archivable issue whose IsArchived is true becomes read-only. Issues that do
            // not implement IArchivableCollaborationIssue are always editable.
            CanBeEdited = (Issue as IArchivableCollaborationIssue)?.IsArchived != true;
        }

        private void OnIssuePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RaisePropertyChanged(nameof(UnsavedChanges));
        }
    }
}
