/*
 * Wraps a setting with a validation step for editing. ActiveValue reads a display value that takes
 * whatever is entered, but the value is passed to the wrapped setting only when the validator
 * approves it. Property changes of the wrapped setting are forwarded, and a change to its
 * ActiveValue resyncs the display value, discarding any rejected input. Validation is skipped
 * while the setting is locked.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using Eltador;

namespace Eltador.EltadorSettings
{
    public class ValidatedCurrentSingleSetting<T> : ObservableObject, IValidatedCurrentSingleSetting<T>
    {
        private readonly ICurrentSingleSetting<T> _setting;
        private readonly Func<T, ValidationResult> _validate;
        private T _displayValue;

        public ValidatedCurrentSingleSetting(ICurrentSingleSetting<T> setting, Func<T, ValidationResult> validate)
        {
            _setting = setting;
            PropertyChangedWeakEventManager.AddHandler(_setting, OnSettingPropertyChanged, this);
            _validate = validate;
            // Starts in sync with the wrapped setting; the two diverge only when invalid input is
            // entered.
            _displayValue = _setting.ActiveValue;
        }

        private void OnSettingPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ActiveValue))
            {
                _displayValue = _setting.ActiveValue;
            }
            RaisePropertyChanged(e.PropertyName);
        }

        public bool CanSetToDefault => _setting.CanSetToDefault;

        public bool IsLocked
        {
            get => _setting.IsLocked;
            set => _setting.IsLocked = value;
        }
        public bool SetToDefault()
        {
            return _setting.SetToDefault();
        }

        public T SerializedValue
        {
            get => _setting.SerializedValue;
            set => _setting.SerializedValue = value;
        }

        [CustomValidation(typeof(CurrentSingleSettingValidator), nameof(CurrentSingleSettingValidator.Validate))]
        public T ActiveValue
        {
            get => _displayValue;
            set
            {
                // Stored before validating, so an invalid entry stays visible to bindings even
                // though the wrapped setting keeps its old value.
                _displayValue = value;
                var result = Validate(value);

                if (result.IsValid)
                {
                    _setting.ActiveValue = value;
                }
            }
        }

        private ValidationResult Validate(T value)
        {
            if (_setting.IsLocked)
            {
                return ValidationResult.ValidResult;
            }
            return _validate(value);
        }

        ValidationResult IValidatedCurrentSingleSetting<T>.Validate(T value)
        {
            return Validate(value);
        }

        ValidationResult IValidatedCurrentSingleSetting.Validate(object value)
        {
            // A value that is not a T throws InvalidCastException here.
            return Validate((T) value);
        }
    }
}
