/*
 * Exposes the stereo mode setting from the current settings data as an observable property; the
 * view model holds no other state and subscribes to nothing.
 */
using Eltador.BasicTypes;
using Eltador.EltadorSettings;
using Eltador.EltadorSettings.Setting;

namespace Eltador.ViewModels;

public class DevicesSettingsViewModel
{
    public ICurrentSingleSetting<global::Eltador.BasicTypes.StereoMode> StereoMode { get; }

    public DevicesSettingsViewModel(SettingsDataProvider provider)
    {
        ObservableSettingsData currentSettingsData = provider.CurrentSettingsData;
        StereoMode = SettingsPropertyCreator.CreateProperty<global::Eltador.EltadorSettings.Setting.StereoMode, global::Eltador.BasicTypes.StereoMode>(currentSettingsData);
    }
}
