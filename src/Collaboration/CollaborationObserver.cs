/*
 * Raises usage-tracking user actions for collaboration events through one static event. A
 * context-menu issue creation reports its source mode and sets a flag, so the next OnIssueCreated
 * call is not reported a second time. That next call clears the flag whether or not it skipped the
 * report.
 */
using System;
using Eltador.ViewModels.ClickTracking;

namespace Eltador.ViewModels.Collaboration
{
    public static class CollaborationObserver
    {
        /// <summary>
        /// This flag is shared by all callers, so OnIssueCreatedViaContextMenu must come directly
        /// before the OnIssueCreated call it is meant to suppress.
        /// </summary>
        private static bool _ignoreNextIssueCreationCall;

        public static event EventHandler<UserAction> CollaborationAction;

        public static void OnModeEntered(CollaborationIssuesSource issuesSource)
        {
            // The sender is null because the class is static. Nothing is raised when no handler is
            // subscribed.
            CollaborationAction?.Invoke(null, new EnterCollaborationModeCommandExecutedUserAction(issuesSource));
        }

        public static void OnSourceChanged(CollaborationIssuesSource issuesSource)
        {
            CollaborationAction?.Invoke(null, new CollaborationSourceChangedUserAction(issuesSource));
        }

        public static void OnIssueCreated()
        {
            if (!_ignoreNextIssueCreationCall)
                CollaborationAction?.Invoke(null, new CollaborationIssueCreatedUserAction(GuiMode.Collaboration));

            _ignoreNextIssueCreationCall = false;
        }

        public static void OnIssueCreatedViaContextMenu(GuiMode sourceGuiMode)
        {
            CollaborationAction?.Invoke(null, new CollaborationIssueCreatedUserAction(sourceGuiMode));
            _ignoreNextIssueCreationCall = true;
        }
    }
}
