using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Eltador.ViewModels.Collaboration.BimTrack
{
    /// <summary>
    /// Contains a collection of BimTrack issues, as well as meta data from the BimTrack project, including
    /// available the used disciplines (which are also set for all available issues), priorities, issue states,
    /// potential assignees, and the available issue types.
    /// </summary>
    public class BimTrackIssuesData : ICollaborationSnapshotData
    {
        private readonly IReadOnlyList<CollaborationIssueState> _states;
        public int FormatVersion => 1;
        public IReadOnlyList<CollaborationUser> AssignableUsers { get; }
        public IReadOnlyList<CollaborationUser> AvailableUsersToNotify { get; }
        public IReadOnlyCollection<BimTrackTeam> Teams { get; }
        public IReadOnlyList<BimTrackDiscipline> Disciplines { get; }
        public IReadOnlyList<BimTrackIssuePhase> Phases { get; }
        public IReadOnlyList<BimTrackIssueZone> Zones { get; }
        public IReadOnlyList<BimTrackIssueType> IssueTypes { get; }
        public IReadOnlyList<string> IssueGroups { get; }
        public IReadOnlyList<BimTrackIssuePriority> Priorities { get; }
        public ObservableCollection<ICollaborationIssue> Issues { get; }
        /// <summary>
        /// When no states were given, the product's default states are used instead.
        /// </summary>
        public IReadOnlyCollection<CollaborationIssueState> States => _states ?? CollaborationIssueState.EltadorStates;
        /// <summary>
        /// This data never carries a warning.
        /// </summary>
        public Exception Warning => null;

        /// <summary>
        /// Constructs a BimTrack issues data object using an already existing
        /// collection of ICollaborationIssue objects as well as a number of meta data objects.
        /// </summary>
        /// <param name="issues">A collection of ICollaborationIssue objects.</param>
        /// <param name="disciplines">A collection of available disciplines.</param>
        /// <param name="issueTypes">A collection of available issue types.</param>
        /// <param name="priorities">A collection of available issue priorities.</param>
        /// <param name="states">A collection of available issue states.</param>
        /// <param name="users">A collection of users for assignments.</param>
        /// <param name="issueGroups"> A collection of available issue groups. </param>
        /// <param name="phases">A collection of available issue phases. </param>
        /// <param name="zones">A collection of available issue zones. </param>
        /// <param name="teams">A collection of available teams. </param>
        public BimTrackIssuesData(ObservableCollection<ICollaborationIssue> issues, IEnumerable<BimTrackDiscipline> disciplines, IEnumerable<string> issueGroups,
                                  IEnumerable<BimTrackIssuePriority> priorities, IEnumerable<CollaborationIssueState> states, IEnumerable<CollaborationUser> users,
                                  IEnumerable<BimTrackIssueType> issueTypes, IEnumerable<BimTrackIssuePhase> phases, IEnumerable<BimTrackIssueZone> zones,
                                  IEnumerable<BimTrackTeam> teams)
        {
            Disciplines = disciplines.ToArray();
            IssueTypes = issueTypes.ToArray();
            IssueGroups = issueGroups.ToArray();
            Priorities = priorities.ToArray();
            // The issue collection is kept as the given instance rather than copied, so changes
            // made by the caller are seen here.
            Issues = issues;
            _states = states?.ToArray();
            AssignableUsers = users.ToArray();
            // The same user list serves both as assignees and as users to notify, each copied to
            // its own array.
            AvailableUsersToNotify = users.ToArray();
            Phases = phases.ToArray();
            Zones = zones.ToArray();
            Teams = teams.ToArray();
        }
    }
}
