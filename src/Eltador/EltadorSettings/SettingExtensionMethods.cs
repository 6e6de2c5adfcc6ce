/*
 * Extension methods that switch an ICurrentSingleSetting between locked and unlocked, either at a
 * given value or at the value shown now.
 */
using Eltador.FeatureFlags;

namespace Eltador.EltadorSettings
{
    public static class SettingExtensionMethods
    {
        public static void SetLockedState<T>(
          this ICurrentSingleSetting<T> settings,
          bool isLocked,
          T lockedValue)
        {
            if (isLocked)
            {
                settings.IsLocked = true;
                settings.ActiveValue = lockedValue;
            }
            else if (settings.IsLocked)
            {
                // The serialized value is restored before IsLocked is cleared. Unlocking a setting
                // that is not locked changes nothing, and the lockedValue argument is then
                // ignored.
                settings.ActiveValue = settings.SerializedValue;
                settings.IsLocked = false;
            }
        }

        /// <summary>
        /// Locks the setting at the value it shows now, or unlocks it.
        /// </summary>
        public static void SetLockedState<T>(this ICurrentSingleSetting<T> settings, bool isLocked)
        {
            settings.SetLockedState(isLocked, settings.ActiveValue);
        }
    }
}
