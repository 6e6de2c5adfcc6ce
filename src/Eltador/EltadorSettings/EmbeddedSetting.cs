/*
 * Gives a SettingsData payload a name and exposes it as Settings.
 */
namespace Eltador.EltadorSettings;

public class EmbeddedSetting(string name, SettingsData payload)
    : EmbeddedData<SettingsData>(name, payload)
{
    public SettingsData Settings => Payload;
}
