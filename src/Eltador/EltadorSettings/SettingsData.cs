using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Eltador.EltadorSettings
{
    /// <summary> The state of all settings at a given point. Doesn't have meaning on its own and is only a carrier object.
    /// It should only be used to set or read all values, but doesn't provide additional functionality itself. </summary>
    public class SettingsData
    {
        /// <summary>
        /// Exposes the live dictionary, so changes made through it affect this instance.
        /// </summary>
        public IDictionary<Type, ISingleValueObject> AllData => _settings;

        /// <summary>
        /// setting is default when absent. The key is exactly T, so asking for a base or interface
        /// type finds nothing.
        /// </summary>
        public bool TryGetValue<T>([NotNullWhen(true)] out T setting)
        {
            setting = default;
            if (_settings.TryGetValue(typeof(T), out var value))
            {
                setting = (T)value;

                return true;
            }

            return false;
        }

        private readonly Dictionary<Type, ISingleValueObject> _settings = new();

        public bool TryGetValue(Type settingType, out ISingleValueObject setting)
        {
            return _settings.TryGetValue(settingType, out setting);
        }

        public void Set<T>(T setting)
        {
            // The key is the static type T, not the runtime type. The cast throws if setting is
            // not an ISingleValueObject.
            _settings[typeof(T)] = (ISingleValueObject)setting;
        }

        public void Set(Type type, ISingleValueObject setting)
        {
            _settings[type] = setting;
        }
    }
}
