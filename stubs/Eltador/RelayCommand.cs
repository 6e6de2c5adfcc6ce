// Replacement for the maker's base library (namespace Eltador): RelayCommand, an ICommand over delegates with a global requery.
using System.Windows.Input;

namespace Eltador
{
    public class RelayCommand : ICommand
    {
        private static readonly List<WeakReference<RelayCommand>> Commands = new();

        private readonly Action<object?> _execute;
        private readonly Predicate<object?>? _canExecute;

        public RelayCommand(Action<object?> execute, Predicate<object?>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
            lock (Commands)
            {
                Commands.RemoveAll(w => !w.TryGetTarget(out _));
                Commands.Add(new WeakReference<RelayCommand>(this));
            }
        }

        public event EventHandler? CanExecuteChanged;

        public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

        public void Execute(object? parameter)
        {
            if (CanExecute(parameter))
                _execute(parameter);
        }

        /// <summary>Raises <see cref="CanExecuteChanged"/> on this command.</summary>
        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Makes every live command raise <see cref="CanExecuteChanged"/>; <paramref name="dispatch"/> runs the raising
        /// (for example on the UI thread); <paramref name="onlyFor"/> limits it to the given commands when not null.
        /// </summary>
        public static void InvalidateRequerySuggested(Action<Action>? dispatch, IEnumerable<RelayCommand>? onlyFor = null)
        {
            List<RelayCommand> live;
            lock (Commands)
            {
                Commands.RemoveAll(w => !w.TryGetTarget(out _));
                live = Commands.Select(w => w.TryGetTarget(out var c) ? c : null).OfType<RelayCommand>().ToList();
            }
            if (onlyFor != null)
            {
                var set = new HashSet<RelayCommand>(onlyFor);
                live = live.Where(set.Contains).ToList();
            }
            void Raise()
            {
                foreach (var command in live)
                    command.RaiseCanExecuteChanged();
            }
            if (dispatch != null) dispatch(Raise);
            else Raise();
        }
    }
}
