/*
 * Records that a command ran, using the command's runtime type name as its label and its checked
 * or active state as IsActive.
 */
using Eltador.Commands;
using System.Runtime.Serialization;

namespace Eltador.ViewModels.ClickTracking;

[DataContract]
public class CommandExecutedUserAction : ExecutedUserAction
{
    /// <summary>
    /// Only ICommand and IEltadorUiCommand are accepted; any other object throws
    /// ArgumentException.
    /// </summary>
    public CommandExecutedUserAction(object command)
    {
        // A null command fails here with NullReferenceException before the type check; Name leaves
        // out the namespace.
        Command = command.GetType().Name;

        // A type that implements both interfaces matches the ICommand arm first, so IsChecked is
        // used rather than IsActive.
        IsActive = command switch
        {
            ICommand commandObject => commandObject.IsChecked,
            IEltadorUiCommand uiCommandObject => uiCommandObject.IsActive,
            _ => throw new ArgumentException("Unsupported command type: " + Command, nameof(command))
        };
    }
}
