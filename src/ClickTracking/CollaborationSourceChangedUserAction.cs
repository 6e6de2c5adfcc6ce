/*
 * Records a change of the collaboration issues source for click tracking; the new source is
 * serialized and the action type is fixed to CollaborationSourceChanged.
 */
using Eltador.ViewModels.Collaboration;
using System.Runtime.Serialization;

namespace Eltador.ViewModels.ClickTracking;

[DataContract]
public class CollaborationSourceChangedUserAction(CollaborationIssuesSource collaborationIssuesSource) : UserAction
{
    public override UserActionType ActionType => UserActionType.CollaborationSourceChanged;

    [DataMember]
    public CollaborationIssuesSource CollaborationIssuesSource { get; private set; } = collaborationIssuesSource;
}
