/*
 * Describes a BIM Track issue built on the archivable collaboration issue, adding assignment,
 * scheduling, classification and visibility data. The discipline, notification and confidentiality
 * lists are mutable observable collections. Viewports are exposed read-only, so callers change
 * them only through the add, insert and remove methods.
 */
using System;
using System.Collections.ObjectModel;
using Eltador.Collections;
using Eltador.ViewModels.Cosmos;

namespace Eltador.ViewModels.Collaboration.BimTrack;

public interface IBimTrackIssue : IArchivableCollaborationIssue
{
    BimTrackCustomAttributeCollection CustomAttributes { get; }
    ObservableCollection<BimTrackDiscipline> Disciplines { get; }
    ObservableCollection<CollaborationUser> UsersToNotify { get; }
    ObservableCollection<BimTrackTeam> Confidentiality { get; }

    IReadOnlyObservableCollection<BimTrackViewport> Viewports { get; }

    int BimTrackId { get; }
    string Group { get; set; }
    CollaborationUser Author { get; }
    CollaborationUser AssignedTo { get; set; }
    DateTimeOffset? DueDate { get; set; }
    BimTrackIssuePhase Phase { get; set; }
    BimTrackIssueZone Zone { get; set; }
    BimTrackIssueType Type { get; set; }
    BimTrackIssuePriority Priority { get; set; }
    bool IsRestricted { get; set; }

    /// <summary>
    /// The template parameter defaults to null, so callers may add a viewport without passing one.
    /// </summary>
    BimTrackViewport AddViewport(BimTrackViewport template = null);
    BimTrackViewport InsertViewport(int index, BimTrackViewport template = null);
    bool RemoveViewport(BimTrackViewport viewport);
}
