/*
 * Records a command execution from a name and active flag supplied by the caller, without
 * inspecting a command object.
 */
using System.Runtime.Serialization;

namespace Eltador.ViewModels.ClickTracking;

[DataContract]
public class ExternalCommandExecutedUserAction : ExecutedUserAction
{
    public ExternalCommandExecutedUserAction(string commandName, bool isActive)
    {
        Command = commandName;
        IsActive = isActive;
    }
}
