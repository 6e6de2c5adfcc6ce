using System.ComponentModel;

namespace Eltador.EltadorSettings
{
    /// <summary>
    /// This class represents a user visible and possibly modifiable setting entry. It provides standard INotifyPropertyChanged
    /// functionality to watch for changes.
    /// Furthermore supports a locked state for this setting. Use IsLocked to modify the value of the setting,
    /// while locked any change to the underlying setting is ignored. When unlocking the inital value at the point of locking is restored,
    /// so changing a visible setting doesn't create any side effects as long as the setting is locked.
    /// </summary>
    public class SingleValueObjectDependentProperty<T> : ObservableObject, ICurrentSingleSetting<T>
    {
        private ISingleValueObject<T> _valueSource;

        private bool _isLocked;
        private T _serializedValue;
        private T _lockedValue;

        public SingleValueObjectDependentProperty(ISingleValueObject<T> valueSource)
        {
            SetValueSource(valueSource);
        }

        // This method allows to change the source that is watched by this SingleValueEntry.
        // We do that to handle changes of the underlying model.
        // SingleValues are owned by the setting they belong to and when the ProjectLightingPreset is changed, we change the state of all
        // existing settings to reflect the change in the document. We need to take the approach of updating the existing settings, because
        // otherwise all single value Properties in the UI are working with out of date model objects.
        public void SetValueSource(ISingleValueObject<T> valueSource)
        {
            _valueSource = valueSource;
            // If the new source's value differs from the cached one, the cache and the locked
            // value take it and it is written back. ActiveValue is always notified because the
            // source itself changed.
            SetSerializedValueIfNew(_valueSource.Value);
            RaisePropertyChanged(nameof(ActiveValue));
        }

        /// <summary>
        /// When locked the value property will be restored to the source setting value.
        /// You should not try to set the Value property while locked.
        /// </summary>
        public bool IsLocked
        {
            get { return _isLocked; }
            set
            {
                // Locking takes the source value into the locked slot. Both transitions notify
                // ActiveValue, since the getter switches between the locked and the source value.
                if (SetProperty(ref _isLocked, value))
                {
                    if (value)
                    {
                        _lockedValue = _valueSource.Value;
                    }
                    RaisePropertyChanged(nameof(ActiveValue));
                }
            }
        }

        /// <summary>
        /// Represents the serialized value state.
        /// </summary>
        public T SerializedValue
        {
            get => _serializedValue;
            set
            {
                if (SetSerializedValueIfNew(value))
                {
                    RaisePropertyChanged(nameof(ActiveValue));
                }
            }
        }

        /// <summary>
        /// A change also resets the locked value and writes to the source. An equal value changes
        /// nothing and raises nothing.
        /// </summary>
        private bool SetSerializedValueIfNew(T value)
        {
            if (SetProperty(ref _serializedValue, value, nameof(SerializedValue)))
            {
                _lockedValue = _serializedValue;
                _valueSource.Value = _serializedValue;

                return true;
            }

            return false;
        }

        /// <summary>
        /// The observable value property can be used to modify the value of the corresponding setting or to
        /// observe its changes. The attached setting stays in sync with its value. The attached setting is changed
        /// whenever the value property of this class changes.
        /// The value property can get out of sync if a new setting is attached.
        /// </summary>
        public T ActiveValue
        {
            get
            {
                if (IsLocked)
                {
                    return _lockedValue;
                }
                return _valueSource.Value;
            }
            set
            {
                // While locked, writes reach only the locked slot and the source stays untouched.
                if (IsLocked)
                {
                    SetProperty(ref _lockedValue, value);
                    return;
                }

                // Unlocked writes go through SerializedValue, so the source is updated and
                // ActiveValue is raised.
                SerializedValue = value;
            }
        }

        public bool CanSetToDefault => true;

        public bool SetToDefault()
        {
            // While locked, only the locked value is reset. The source keeps its value.
            ActiveValue = _valueSource.DefaultValue;
            return true;
        }
    }
}
