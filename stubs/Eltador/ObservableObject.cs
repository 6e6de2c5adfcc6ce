// Replacement for the maker's base library (namespace Eltador): ObservableObject, the INotifyPropertyChanged base of the view models.
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Eltador
{
    /// <summary>
    /// Base class for observable objects. <see cref="SetProperty{T}(ref T, T, string)"/> raises <see cref="PropertyChanged"/>
    /// only when the value really changes.
    /// <para>
    /// <see cref="RaisePropertyChanged"/> raises the event and then calls the virtual <see cref="OnPropertyChanged(string)"/>
    /// as a hook, so an override sees every change, and subscribers get the event even when the override does not call the base.
    /// Calling <see cref="OnPropertyChanged(string)"/> directly raises the event too (its base implementation raises it unless it
    /// runs as the hook of the same notification, so an override that calls the base never causes a second event).
    /// </para>
    /// </summary>
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        [ThreadStatic] private static ObservableObject? s_hookOwner;
        [ThreadStatic] private static string? s_hookProperty;

        public event PropertyChangedEventHandler? PropertyChanged;

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
            => SetProperty(ref field, value, EqualityComparer<T>.Default, propertyName);

        protected bool SetProperty<T>(ref T field, T value, IEqualityComparer<T>? comparer, [CallerMemberName] string propertyName = "")
        {
            comparer ??= EqualityComparer<T>.Default;
            if (comparer.Equals(field, value))
                return false;
            field = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        protected bool SetProperty<T>(ref T field, T value, Action onChanged, [CallerMemberName] string propertyName = "")
        {
            if (!SetProperty(ref field, value, propertyName))
                return false;
            onChanged?.Invoke();
            return true;
        }

        /// <summary>Raises <see cref="PropertyChanged"/> for the property (the caller's name when omitted), then runs the hook.</summary>
        public void RaisePropertyChanged([CallerMemberName] string? propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            var (previousOwner, previousProperty) = (s_hookOwner, s_hookProperty);
            s_hookOwner = this;
            s_hookProperty = propertyName;
            try
            {
                OnPropertyChanged(propertyName!);
            }
            finally
            {
                s_hookOwner = previousOwner;
                s_hookProperty = previousProperty;
            }
        }

        /// <summary>
        /// Hook for a changed property. When called directly (not as the hook of <see cref="RaisePropertyChanged"/>), the base
        /// implementation raises <see cref="PropertyChanged"/>.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (ReferenceEquals(s_hookOwner, this) && s_hookProperty == propertyName)
                return;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
