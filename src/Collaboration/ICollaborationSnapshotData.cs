/*
 * The result of one issue load: the issues, the known states and an exception carried as a
 * warning.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Eltador.ViewModels.Collaboration;

public interface ICollaborationSnapshotData
{
    ObservableCollection<ICollaborationIssue> Issues { get; }
    IReadOnlyCollection<CollaborationIssueState> States { get; }
    Exception Warning { get; }
}
