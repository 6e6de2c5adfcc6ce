/*
 * Records entering collaboration mode as an external command with a fixed command name, always
 * marked active, plus the chosen collaboration issues source.
 */
using Eltador.ViewModels.Collaboration;
using System.Runtime.Serialization;

namespace Eltador.ViewModels.ClickTracking;

[DataContract]
public class EnterCollaborationModeCommandExecutedUserAction(CollaborationIssuesSource collaborationIssuesSource) : ExternalCommandExecutedUserAction("EnterCollaborationModeCommand", isActive: true)
{
    [DataMember]
    public CollaborationIssuesSource CollaborationIssuesSource { get; private set; } = collaborationIssuesSource;
}
