/*
 * Stores collaboration settings: the user name, the document's issue source and the BIM Track
 * project.
 */
using Eltador.ViewModels.BimTrack;

namespace Eltador.ViewModels.Collaboration;

public interface ICollaborationSettingsProvider
{
    string Username { get; set; }
    CollaborationIssuesSource DocumentIssuesSource { get; set; }

    BimTrackProjectId BimTrackProject { get; set; }
}
