/*
 * Shared base for command execution actions: subclasses set the command label and the active flag,
 * and the action type is Command unless overridden.
 */
using System.Runtime.Serialization;

namespace Eltador.ViewModels.ClickTracking;

[DataContract]
public abstract class ExecutedUserAction : UserAction
{
    public override UserActionType ActionType => UserActionType.Command;

    [DataMember]
    public string Command { get; protected set; }

    [DataMember]
    public bool IsActive { get; protected set; }
}
