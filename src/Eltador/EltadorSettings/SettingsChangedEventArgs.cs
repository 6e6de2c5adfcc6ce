using System;
using System.Collections.Generic;
using System.Linq;

namespace Eltador.EltadorSettings
{
    /// <summary>This class provides detail information about the settings change. Depending on the settings' type a change is performed
    /// to all settings of the given type or to specified ones</summary>
    public class SettingsChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Describes the type of change that has been applied. Unlocking a setting, i.e. change a setting type of User to Project will
        /// trigger an event with the type 'User', so subscribers are aware that the source of change was previously unchanged.
        /// </summary>
        public SettingsChangeType ChangeType { get; }
        /// <summary>
        /// Contains a IEnumerable with all settings types whose values were changed with this event.
        /// </summary>
        public IReadOnlyCollection<Type> ChangedSettings { get; }

        public SettingsChangedEventArgs(SettingsChangeType changeType, IEnumerable<Type> changedSettings)
        {
            ChangeType = changeType;
            // Copied to an array so later changes to the passed sequence cannot alter the event. A
            // lazy query is evaluated only once.
            ChangedSettings = changedSettings.ToArray();
        }
    }
}
