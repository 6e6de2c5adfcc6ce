// Stand-in for the renderer's host program: it pushes a group of settings to the renderer (IRendererSettingsUpdater), each under the setting's name, through the library's RendererSettingsSetter.
using Eltador.EltadorSettings;

namespace Eltador.Host;

/// <summary>
/// For every setting type of the group, reads the current value and hands it to the renderer under
/// the setting type's name (the host's mapping of settings to renderer names).
/// </summary>
public sealed class HostRendererSettingsUpdater : IRendererSettingsUpdater
{
    private readonly ISettingsDataProvider _settingsDataProvider;
    private readonly RendererSettingsSetter _setter;

    public HostRendererSettingsUpdater(ISettingsDataProvider settingsDataProvider, RendererSettingsSetter setter)
    {
        _settingsDataProvider = settingsDataProvider;
        _setter = setter;
    }

    public void ApplySettings(ISet<Type> settingGroup)
    {
        ArgumentNullException.ThrowIfNull(settingGroup);
        var settings = _settingsDataProvider.CurrentSettingsData.GetAllSettings(settingGroup);
        foreach (var (type, setting) in settings.OrderBy(s => s.Key.Name, StringComparer.Ordinal))
        {
            _setter.Set(type.Name, setting.Value);
        }
    }
}
