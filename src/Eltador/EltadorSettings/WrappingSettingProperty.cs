/*
 * Adapts a getter and setter pair to the setting interface, so a plain property can act as a
 * setting with only an active value. It has no serialized value, lock or default: reads return
 * default, false and false. Writing the serialized value or the lock throws NotSupportedException.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using Eltador;

namespace Eltador.EltadorSettings
{
    public class WrappingSettingProperty<T> : ObservableObject, ICurrentSingleSetting<T>
    {
        private readonly Action<T> _setter;
        private readonly Func<T> _getter;

        public WrappingSettingProperty(Action<T> setter, Func<T> getter, INotifyPropertyChanged changeSource = null, params string[] properties)
        {
            _setter = setter;
            _getter = getter;
            if (changeSource != null)
            {
                // Change events from the optional source are forwarded as ActiveValue changes,
                // with the listed property names passed on to the event manager.
                PropertyChangedWeakEventManager.AddHandler(changeSource, (s, e) => RaisePropertyChanged(nameof(ActiveValue)), this, properties);
            }
        }

        public T SerializedValue
        {
            get => default;
            set => throw new NotSupportedException();
        }

        public T ActiveValue
        {
            get => _getter();
            set
            {
                _setter(value);
                // Raised on every set, even when the value did not change, because no comparison
                // is made.
                RaisePropertyChanged(nameof(ActiveValue));
            }
        }

        public bool IsLocked
        {
            get => false;
            set => throw new NotSupportedException();
        }

        public bool CanSetToDefault => false;
        public bool SetToDefault()
        {
            return false;
        }
    }
}
