/*
 * Names what caused a settings change: user, automation, preset or document load.
 */
namespace Eltador.EltadorSettings;

public enum SettingsChangeType
{
    User,
    Automated,
    PresetLoad,
    DocumentLoad
}
