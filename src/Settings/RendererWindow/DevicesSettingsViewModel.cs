using System.ComponentModel;
using System.Runtime.CompilerServices;
using Eltador.BasicTypes;
using Eltador.EltadorSettings;
using Eltador.Localization;

namespace Eltador.ViewModels.Settings.RendererWindow;

/// <summary>
/// Provides access to all settings for connected devices
/// </summary>
public sealed class DevicesSettingsViewModel : ObservableObject
{
    private string _errorMessage;
    private readonly ISetting<Setting.ArtisticMode> _artisticModeSetting;

    /// <summary>
    /// Initializes a new instance of the <see cref="DevicesSettingsViewModel"/> class.
    /// </summary>
    public DevicesSettingsViewModel(SettingsDataProvider provider)
    {
        var settingData = provider.CurrentSettingsData;

        StereoMode = settingData.CreateProperty<Setting.StereoMode, StereoMode>();
        _artisticModeSetting = settingData.GetSetting<Setting.ArtisticMode>();

        // Either setting changing can alter both the error text and whether stereo mode is
        // editable.
        PropertyChangedWeakEventManager.AddHandler(StereoMode, OnSettingValueChanged, this);
        PropertyChangedWeakEventManager.AddHandler(_artisticModeSetting, OnSettingValueChanged, this);
        // Called once with null arguments so ErrorMessage and IsStereoModeEnabled hold their
        // initial state before any change arrives.
        OnSettingValueChanged(null, null);
    }

    private void OnSettingValueChanged(object sender, PropertyChangedEventArgs e)
    {
        RaisePropertyChanged(nameof(IsStereoModeEnabled));
        // Any artistic mode other than None sets the error; switching back to None clears it to
        // null.
        ErrorMessage = _artisticModeSetting.Value.Value is not ArtMode.None
            ? string.Format(Miscellaneous.Feature_UnavailableInArtisticModes_HelpText, RendererWindowSettings.Devices_3DTV_Stereo_Name)
            : null;
    }

    /// <summary>
    /// Gets the type of stereo display mode to use.
    /// </summary>
    public ICurrentSingleSetting<StereoMode> StereoMode { get; }

    /// <summary>
    /// Gets a value indicating whether the stereo mode can be changed.
    /// </summary>
    public bool IsStereoModeEnabled => StereoMode.ActiveValue is not Eltador.BasicTypes.StereoMode.None || _artisticModeSetting.Value.Value is ArtMode.None;

    /// <summary>
    /// Gets the error message for each setting
    /// </summary>
    public string ErrorMessage
    {
        get => _errorMessage;
        private set => SetProperty(ref _errorMessage, value);
    }
}
