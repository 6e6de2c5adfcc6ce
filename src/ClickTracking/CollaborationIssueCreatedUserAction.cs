/*
 * Records the creation of a collaboration issue for click tracking, keeping the GUI mode it was
 * created from.
 */
using Eltador.RendererApi;
using System.Runtime.Serialization;

namespace Eltador.ViewModels.ClickTracking;

[DataContract]
public class CollaborationIssueCreatedUserAction(GuiMode issueCreationOrigin) : UserAction
{
    public override UserActionType ActionType => UserActionType.CollaborationIssueCreated;

    [DataMember]
    public GuiMode IssueCreationOrigin { get; private set; } = issueCreationOrigin;
}
