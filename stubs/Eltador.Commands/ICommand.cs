// Replacement for the maker's library Eltador.Commands: ICommand, a UI command that also has a checked (toggle) state.
namespace Eltador.Commands
{
    public interface ICommand : System.Windows.Input.ICommand
    {
        /// <summary>Whether the command's toggle state is on (for toggle buttons and menu items).</summary>
        bool IsChecked { get; }
    }
}
