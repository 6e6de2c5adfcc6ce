// Stand-in for the renderer's host program: a command of its UI (IEltadorUiCommand) with its own title, tooltip and active state.
using System.ComponentModel;
using Eltador.ViewModels;

namespace Eltador.Host;

/// <summary>A UI command that runs the host's action; the host sets its title, tooltip and active state.</summary>
public sealed class HostUiCommand : IEltadorUiCommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;
    private string _title;
    private string _toolTip;
    private bool _isActive;

    public HostUiCommand(string title, Action<object?> execute, Func<object?, bool>? canExecute = null, string toolTip = "")
    {
        _title = title ?? string.Empty;
        _toolTip = toolTip ?? string.Empty;
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;
    public event PropertyChangedEventHandler? PropertyChanged;

    public string Title
    {
        get => _title;
        set => Set(ref _title, value ?? string.Empty, nameof(Title));
    }

    public string ToolTip
    {
        get => _toolTip;
        set => Set(ref _toolTip, value ?? string.Empty, nameof(ToolTip));
    }

    public bool IsActive
    {
        get => _isActive;
        set => Set(ref _isActive, value, nameof(IsActive));
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter)
    {
        if (CanExecute(parameter))
        {
            _execute(parameter);
        }
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

    private void Set<T>(ref T field, T value, string name)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
