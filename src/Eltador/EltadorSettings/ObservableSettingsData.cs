using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Eltador.FeatureFlags;

namespace Eltador.EltadorSettings
{
    /// <summary>
    /// This class provides easy access to all available settings
    /// It has a entry per Setting type and notifys about setting value changes.
    /// An instance of this class is typically owned by the SettingsDataProvider, which also
    /// manages the active user profile.
    /// </summary>
    public class ObservableSettingsData
    {
        private readonly SettingsProjection _projection;
        /// <summary>
        /// One accessor per setting type. It is created lazily by GetSetting and reused afterwards,
        /// so every caller asking for the same type shares one ISetting instance.
        /// </summary>
        private readonly ConcurrentDictionary<Type, IProjectionSetting> _settingsAccessors = new();
        /// <summary>
        /// This event is called whenever any setting value changed.
        /// It provides the type of the actual setting and a reference to the settings instance
        /// </summary>
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ObservableSettingsData(SettingsProjection projection)
        {
            _projection = projection;
        }

        /// <summary>
        /// Provides a convenient way to get access to a setting and its value.
        /// The received ISetting instance is synchronized with this instance of the ObservableSettingsData.
        /// So use this instance to watch for property changes and also to update its Value property.
        /// </summary>
        /// <typeparam name="TSetting">The type of the setting you want to get access to</typeparam>
        public ISetting<TSetting> GetSetting<TSetting>() where TSetting : ISingleValueObject, new()
        {
            var settingsType = typeof(TSetting);

            // A cached accessor is returned as is, so callers stay bound to the instance that
            // SetSettingsProjection updates.
            if (_settingsAccessors.TryGetValue(settingsType, out var setting))
            {
                return (ISetting<TSetting>)setting;
            }
            var newAccessor = new Setting<TSetting>(_projection);

            // Any property change marks the type as owned and writes the current value object back
            // into the projection. GetSettingsProjection and HasExplicitValue then reflect it.
            // This also fires when a projection is loaded, because SetValueFromProjection always
            // raises PropertyChanged.
            newAccessor.PropertyChanged += (_, _) =>
            {
                _projection.OwnedValues.Add(settingsType);
                _projection.SettingsData.Set(newAccessor.Value);
            };

            // Only real value changes are forwarded. Swapping in an equal value object raises no
            // SettingChanged.
            newAccessor.SettingValueChanged += (_, _) =>
            {
                SettingChanged?.Invoke(this, new SettingChangedEventArgs(settingsType, newAccessor.Value));
            };

            _settingsAccessors[settingsType] = newAccessor;

            return newAccessor;
        }

        /// <summary>
        /// Only types already requested through GetSetting appear here. Value is read by reflection
        /// because the accessor's generic argument is not known at this point.
        /// </summary>
        public IReadOnlyDictionary<Type, ISingleValueObject> GetAllSettings(ISet<Type> settingsScope = null)
        {
            return _settingsAccessors.Where(kvp => settingsScope == null || settingsScope.Contains(kvp.Key))
              .ToDictionary(kvp => kvp.Key, kvp => (ISingleValueObject)kvp.Value.GetType().GetProperty("Value").GetValue(kvp.Value));
        }

        public ISingleValueObject GetSettingByType(Type settingsType)
        {
            if (!typeof(ISingleValueObject).IsAssignableFrom(settingsType))
            {
                throw new ArgumentException($"Type {settingsType} does not implement ISingleValueObject.");
            }

            // Calls the generic GetSetting with a runtime type. The empty parameter array picks
            // the parameterless overload. A type without a public parameterless constructor fails
            // in MakeGenericMethod.
            var settingsInstance = GetType().GetMethod("GetSetting", []).MakeGenericMethod(settingsType).Invoke(this, null);

            return (ISingleValueObject)(settingsInstance.GetType()
                .GetProperty("Value")
                .GetValue(settingsInstance));
        }

        public TValue GetValue<TSetting, TValue>()
          where TSetting : ISingleValueObject<TValue>, new()
        {
            return GetSetting<TSetting>().Value.Value;
        }

        public void SetValue<TSetting, TValue>(TValue value)
          where TSetting : ISingleValueObject<TValue>, new()
        {
            var setting = GetSetting<TSetting>().Value;
            setting.Value = value;
        }

        /// <summary>
        /// With a scope, a new projection is built. It holds the same value objects, not copies, so
        /// changing one of them changes the live setting.
        /// </summary>
        public SettingsProjection GetSettingsProjection(ISet<Type> settingsScope = null)
        {
            // If we don't set a setting scope, we return the whole projection 1:1. So the projection for a new profile contains the default values, an imported
            // preset contains the values of the preset and the project settings contain a combination of both.
            if (settingsScope == null)
            {
                return _projection;
            }

            // Ownership is limited to the scope. For example, owned {A, B} with scope {B, C} gives
            // {B}.
            var ownedValues = new HashSet<Type>(_projection.OwnedValues);
            ownedValues.IntersectWith(settingsScope);

            var settingsData = new SettingsData();

            foreach (var kvp in _projection.SettingsData.AllData)
            {
                if (settingsScope.Contains(kvp.Key))
                {
                    settingsData.Set(kvp.Key, kvp.Value);
                }
            }

            return new SettingsProjection
            {
                SettingsData = settingsData,
                OwnedValues = ownedValues
            };
        }

        public bool HasExplicitValue<TSetting>() where TSetting : ISingleValueObject
        {
            return _projection.OwnedValues.Contains(typeof(TSetting));
        }

        public void SetSettingsProjection(SettingsProjection projection, ISet<Type> settingsScope = null)
        {
            // A null scope means every type known to either projection.
            settingsScope ??= new HashSet<Type>(projection.SettingsData.AllData.Keys.Concat(_projection.SettingsData.AllData.Keys));

            foreach (var settingType in settingsScope)
            {
                var isOwnedValue = projection.OwnedValues.Contains(settingType);
                if (_settingsAccessors.TryGetValue(settingType, out var existingAccessor)
                    && projection.SettingsData.AllData.ContainsKey(settingType))
                {
                    // An existing accessor re-reads its value so bound UI stays current. A type
                    // without an accessor is copied straight into the data. A type absent from the
                    // new projection keeps its current data.
                    existingAccessor.SetValueFromProjection(projection);
                }
                else if (projection.SettingsData.AllData.TryGetValue(settingType, out var setting))
                {
                    _projection.SettingsData.Set(settingType, setting);
                }

                // Ownership is applied after the value update. The accessor's PropertyChanged
                // handler has just marked the type owned, and this step makes ownership match the
                // incoming projection.
                if (isOwnedValue)
                {
                    _projection.OwnedValues.Add(settingType);
                }
                else
                {
                    _projection.OwnedValues.Remove(settingType);
                }
            }
        }

        private class Setting<T> : IProjectionSetting, IWeakSubscriptionLifetime, ISetting<T> where T : ISingleValueObject, new()
        {
            public T Value { get; private set; }

            public Setting(SettingsProjection projection)
            {
                SetValueFromProjection(projection);
            }

            public void SetValueFromProjection(SettingsProjection projection)
            {
                // The inner value is captured before replacement so a real change can be detected.
                var hadValue = Value?.Value;

                Terminated?.Invoke(this, EventArgs.Empty);

                // Expects the projection to hold an entry for T. Otherwise newValue is default and
                // the lines below dereference it.
                projection.SettingsData.TryGetValue(out T newValue);
                Value = newValue;

                PropertyChangedWeakEventManager.AddHandler(Value, PropagatePropertyChanged, this);

                // Compares inner values, so an equal replacement raises only PropertyChanged.
                if (!Equals(Value.Value, hadValue))
                {
                    RaiseSettingValueChanged();
                }

                RaisePropertyChanged();
            }

            /// <summary>
            /// A change inside the value object counts as both a value change and a property
            /// change.
            /// </summary>
            private void PropagatePropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                RaiseSettingValueChanged();
                RaisePropertyChanged();
            }

            private void RaisePropertyChanged()
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
            }

            private void RaiseSettingValueChanged()
            {
                SettingValueChanged?.Invoke(this, EventArgs.Empty);
            }

            public event PropertyChangedEventHandler PropertyChanged;
            public event EventHandler SettingValueChanged;
            public event EventHandler Terminated;
        }

        private interface IProjectionSetting : INotifyPropertyChanged
        {
            void SetValueFromProjection(SettingsProjection projection);
        }
    }
}
