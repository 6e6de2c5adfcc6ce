/*
 * Extends ICommand with a title, a tooltip and an active state, plus property change notification.
 */
using System.ComponentModel;
using System.Windows.Input;

namespace Eltador.ViewModels
{
    public interface IEltadorUiCommand : ICommand, INotifyPropertyChanged
    {
        string Title { get; }
        string ToolTip { get; }
        bool IsActive { get; }
    }
}
