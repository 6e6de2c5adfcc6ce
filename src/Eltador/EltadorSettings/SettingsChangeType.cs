/*
 * Names the source of a settings change carried by SettingsChangedEventArgs.
 */
namespace Eltador.EltadorSettings
{
    public enum SettingsChangeType
    {
        None,
        User,
        Project,
        Preset
    }
}
