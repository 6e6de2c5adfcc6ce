/*
 * A setting with two values: the serialized value, which is what gets stored, and the active
 * value, which is what is in effect. While unlocked the two move together. While locked, writes to
 * ActiveValue change only the active value, and unlocking drops that override by copying the
 * serialized value back. SerializedValue notifications go through the owner's trigger queue, while
 * lock changes and locked active-value changes are raised directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Eltador;

namespace Eltador.EltadorSettings
{
    public class StandardSetting<T> : ObservableObject, ICurrentSingleSetting<T>
    {
        /// <summary>
        /// True only when a default value was supplied through one of the default-value
        /// constructors.
        /// </summary>
        public bool CanSetToDefault { get; }

        protected readonly ISettingsOwner Owner;
        private readonly IEqualityComparer<T> _comparer;

        private T _activeValue;
        private bool _isLocked;
        private T _serializedValue;
        private readonly T _defaultValue;

        public StandardSetting(ISettingsOwner owner) :
            this(owner, EqualityComparer<T>.Default)
        {
        }

        public StandardSetting(ISettingsOwner owner, IEqualityComparer<T> comparer)
        {
            Owner = owner;
            _comparer = comparer;
        }

        public StandardSetting(ISettingsOwner owner, T defaultValue) 
            : this(owner, defaultValue, EqualityComparer<T>.Default)
        {
        }

        public StandardSetting(ISettingsOwner owner, T defaultValue, IEqualityComparer<T> comparer) : this(owner, comparer)
        {
            _defaultValue = defaultValue;
            CanSetToDefault = true;
        }

        public T SerializedValue
        {
            get => _serializedValue;
            set
            {
                if (!_comparer.Equals(_serializedValue, value))
                {
                    // Captured before the change so the queued callback below knows whether
                    // ActiveValue followed the new value.
                    var changeActiveValue = !IsLocked;
                    _serializedValue = value;
                    if (changeActiveValue)
                    {
                        _activeValue = value;
                    }

                    Owner.QueueTriggers(() =>
                    {
                        RaisePropertyChanged(nameof(SerializedValue));
                        if (changeActiveValue)
                        {
                            RaisePropertyChanged(nameof(ActiveValue));
                        }
                    });
                }
            }
        }

        public T ActiveValue
        {
            get => _activeValue;
            set
            {
                if (IsLocked)
                {
                    SetProperty(ref _activeValue, value, _comparer, nameof(ActiveValue));
                }
                else
                {
                    // Unlocked writes go through SerializedValue, so both values change and the
                    // notifications are queued via the owner.
                    SerializedValue = value;
                }
            }
        }

        public bool IsLocked
        {
            get => _isLocked;
            set
            {
                // Only the transition to unlocked resets the active value. Example: serialized is
                // 5, the setting is locked and active is set to 7; unlocking makes active 5 again.
                if (SetProperty(ref _isLocked, value, nameof(IsLocked)) && !value)
                {
                    SetProperty(ref _activeValue, _serializedValue, nameof(ActiveValue));
                }
            }
        }

        public bool SetToDefault()
        {
            if (CanSetToDefault)
            {
                // Uses the ActiveValue setter, so a locked setting gets the default only as an
                // override and keeps its serialized value.
                ActiveValue = _defaultValue;
            }
            return CanSetToDefault;
        }
    }
}
