using System;

namespace Eltador.EltadorSettings
{
    public static class SettingsPropertyCreator
    {
        /// <summary>
        /// Each call creates a new wrapper around the shared accessor from GetSetting. Several
        /// properties for the same type stay in sync through that accessor.
        /// </summary>
        public static ICurrentSingleSetting<TValue> CreateProperty<TSetting, TValue>(this ObservableSettingsData data)
          where TSetting : ISingleValueObject<TValue>, new()
        {
            return new SettingAwareProperty<TSetting, TValue>(data.GetSetting<TSetting>());
        }

        /// <summary>
        /// This class acts as a mediator, which provides proxy functionality to be used by the UI. It is instantiated
        /// by using the SettingsPropertyCreator.CreateProperty() function.
        /// The ISetting object is used as a data source for the property itself. It always contains the most up to date value.
        /// </summary>
        /// <typeparam name="TValue">The actual type of the accessed value (e.g. int or bool)</typeparam>
        private class SettingAwareProperty<TSetting, TValue> : ObservableObject, ICurrentSingleSetting<TValue>
          where TSetting : ISingleValueObject<TValue>
        {
            private ISetting<TSetting> _settingValueSource;
            private readonly SingleValueObjectDependentProperty<TValue> _dependentProperty;

            public SettingAwareProperty(ISetting<TSetting> setting)
            {
                _dependentProperty = new SingleValueObjectDependentProperty<TValue>(setting.Value);
                // Inner property names are forwarded so bindings on this wrapper update.
                _dependentProperty.PropertyChanged += (_, args) => RaisePropertyChanged(args.PropertyName);

                _settingValueSource = setting;
                // When the accessor swaps in a new value object, for example after a projection
                // load, the inner property is pointed at it.
                PropertyChangedWeakEventManager.AddHandler(_settingValueSource, SettingValueSourceOnChanged, this);
            }

            private void SettingValueSourceOnChanged(object sender, EventArgs e)
            {
                _dependentProperty.SetValueSource(_settingValueSource.Value);
            }

            public TValue SerializedValue
            {
                get => _dependentProperty.SerializedValue;
                set => _dependentProperty.SerializedValue = value;
            }

            public TValue ActiveValue
            {
                get => _dependentProperty.ActiveValue;
                set => _dependentProperty.ActiveValue = value;
            }

            public bool IsLocked
            {
                get => _dependentProperty.IsLocked;
                set => _dependentProperty.IsLocked = value;
            }

            public bool CanSetToDefault => true;

            public bool SetToDefault()
            {
                return _dependentProperty.SetToDefault();
            }
        }
    }
}
