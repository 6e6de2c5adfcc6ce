/*
 * Holds one snapshot of the stored issue set: the issues, the highest id handed out and the
 * available states. One constructor builds a snapshot from live issues with a known MaxId; the
 * other, for reading back, recomputes MaxId from the issues. States fall back to EltadorStates
 * when none are given.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Eltador.ViewModels.Collaboration;

/// <summary>
/// Container for embedded issues data.
/// </summary>
public class EmbeddedIssuesData : ICollaborationSnapshotData
{
    public int FormatVersion => 1;

    /// <summary>
    /// Highest ID ever assigned.
    /// </summary>
    public int MaxId { get; }

    public ObservableCollection<ICollaborationIssue> Issues { get; }

    public IReadOnlyCollection<CollaborationIssueState> States { get; }

    public EmbeddedIssuesData(
        IEnumerable<ICollaborationIssue> issues,
        int maxId,
        IEnumerable<CollaborationIssueState> states = null
    )
    {
        // Copies the issues into a new collection, so later changes to the source list do not
        // touch the snapshot.
        Issues = [.. issues];
        MaxId = maxId;
        States = states?.ToArray() ?? CollaborationIssueState.EltadorStates;
    }

    /// <summary>
    /// This constructor is used for serialization. Do not remove.
    /// </summary>
    public EmbeddedIssuesData(
        ObservableCollection<ICollaborationIssue> issues,
        IEnumerable<CollaborationIssueState> states = null
    )
    {
        Issues = issues;
        // Ids 3, 7 and 5 give 7; null or empty issues give 0.
        MaxId = issues == null || issues.Count == 0
            ? 0
            : issues.Max(i => i.Id);
        States = states?.ToArray() ?? CollaborationIssueState.EltadorStates;
    }

    public Exception Warning { get; init; }
}
