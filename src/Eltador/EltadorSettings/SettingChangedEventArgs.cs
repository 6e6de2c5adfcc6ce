using System;

namespace Eltador.EltadorSettings
{
    /// <summary>This class provides detail information about the setting change. It only contains the type and value of the new setting.</summary>
    public class SettingChangedEventArgs : EventArgs
    {
        public Type SettingType { get; }
        public object Value { get; }

        /// <summary>
        /// Stores only the inner value, not the setting object. value must not be null.
        /// </summary>
        public SettingChangedEventArgs(Type type, ISingleValueObject value)
        {
            SettingType = type;
            Value = value.Value;
        }
    }
}
