/*
 * An in-memory ICurrentSingleSetting that raises change notifications through SetProperty. It can
 * never be locked or reset to a default. SerializedValue simply reads and writes ActiveValue.
 */
using System;
using Eltador.EltadorSettings;

namespace Eltador.ViewModels.CustomObjects
{
    public class DummySetting<T> : ObservableObject, ICurrentSingleSetting<T>
    {
        private const double MinDelta = 0.0000000000001;
        private T _activeValue;

        public T SerializedValue
        {
            get => ActiveValue;
            set => ActiveValue = value;
        }

        public T ActiveValue
        {
            get => _activeValue;
            set
            {
                // For doubles, changes within 1e-13 are dropped without notification. For example,
                // going from 0.3 to 0.30000000000000004 raises no PropertyChanged.
                if (typeof(T) == typeof(double))
                {
                    var newValueAsDouble = Convert.ToDouble(value);
                    var activeValueAsDouble = Convert.ToDouble(_activeValue);

                    // FLOATING POINT EQUALITY!
                    if (Math.Abs(newValueAsDouble - activeValueAsDouble) <= MinDelta) return;

                    SetProperty(ref _activeValue, value);
                }
                else
                {
                    SetProperty(ref _activeValue, value);
                }
            }
        }

        public bool IsLocked
        {
            get => false;
            // Reads always report unlocked; any attempt to lock throws.
            set => throw new NotSupportedException();
        }

        public bool CanSetToDefault => false;

        public bool SetToDefault() => false;
    }
}
