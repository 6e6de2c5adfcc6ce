using System;
using System.ComponentModel;
using Eltador.EltadorSettings;
using Eltador.FileSystem;
using Eltador.License;

namespace Eltador.ViewModels.Settings.RendererWindow;

/// <summary>
/// Provides access to all customization settings
/// </summary>
public class CustomizationSettingsViewModel : ObservableObject
{
    /// <summary>
    /// Customization is gated by the exe-export license feature and follows it live through the
    /// license change handler.
    /// </summary>
    private readonly ILicenseLogic _licenseLogic;
    private bool _customizationEnabled;

    /// <summary>
    /// Initializes a new instance of the <see cref="CustomizationSettingsViewModel"/> class.
    /// </summary>
    public CustomizationSettingsViewModel(SettingsDataProvider provider, ILicenseLogic licenseLogic, IFileSystemProvider systemProvider)
    {
        _licenseLogic = licenseLogic;
        // Set before the handlers are attached, so the initial value comes from the license state
        // at construction time.
        CustomizationEnabled = licenseLogic.IsFeatureExeExportAvailable;

        var settings = provider.CurrentSettingsData;

        CustomLoadingScreenFile = new SettingsWindowCustomFileData(
            settings.CreateProperty<Setting.CustomLoadingScreenFile, string>(), systemProvider);
        CustomUiOverlayFile = new SettingsWindowCustomFileData(
            settings.CreateProperty<Setting.CustomUiOverlayFile, string>(), systemProvider);
        CustomUiOverlayAnchor = settings.CreateProperty<Setting.CustomUiOverlayAnchor, int>();
        CustomIconFile = new SettingsWindowCustomFileData(
            settings.CreateProperty<Setting.CustomIconFile, string>(), systemProvider);
        CustomWindowCaptionEnabled = settings.CreateProperty<Setting.CustomWindowCaptionEnabled, bool>();
        CustomWindowCaption = settings.CreateProperty<Setting.CustomWindowCaption, string>();

        PropertyChangedWeakEventManager.AddHandler(licenseLogic, LicenseLogic_PropertyChanged, this, nameof(_licenseLogic.IsFeatureExeExportAvailable));
        // The caption is locked whenever the caption toggle is off, keeping its current value
        // instead of resetting it.
        CustomWindowCaptionEnabled.PropertyChanged += (_, _) => CustomWindowCaption.SetLockedState(!CustomWindowCaptionEnabled.ActiveValue, CustomWindowCaption.ActiveValue);
        // CustomOverlayUri is derived from FilePath, so it is re-raised only when that path
        // changes.
        PropertyChangedWeakEventManager.AddHandler(CustomUiOverlayFile, (_, _) => RaisePropertyChanged(nameof(CustomOverlayUri)), this, nameof(CustomUiOverlayFile.FilePath));
    }

    private void LicenseLogic_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        CustomizationEnabled = _licenseLogic.IsFeatureExeExportAvailable;
    }

    /// <summary>
    /// Gets the visibility of the the renderer content. When this is <c>true</c>, all controls will be visible and accessible.
    /// </summary>
    public bool CustomizationEnabled
    {
        get => _customizationEnabled;
        set => SetProperty(ref _customizationEnabled, value);
    }

    /// <summary>
    /// Gets the loading screen custom file data overrides.
    /// </summary>
    public SettingsWindowCustomFileData CustomLoadingScreenFile { get; }

    /// <summary>
    /// Gets the UI overlay custom file data overrides.
    /// </summary>
    public SettingsWindowCustomFileData CustomUiOverlayFile { get; }

    /// <summary>
    /// Gets the UI overlay alignment.
    /// </summary>
    public ICurrentSingleSetting<int> CustomUiOverlayAnchor { get; }

    /// <summary>
    /// Gets the UI overlay URI.
    /// </summary>
    public Uri CustomOverlayUri => !string.IsNullOrEmpty(CustomUiOverlayFile.FilePath)
        ? new Uri(CustomUiOverlayFile.FilePath, UriKind.Absolute)
        : null;

    /// <summary>
    /// Gets the custom file data overrides.
    /// </summary>
    public SettingsWindowCustomFileData CustomIconFile { get; }

    /// <summary>
    /// Gets a value indicating whether a custom window title is active
    /// </summary>
    public ICurrentSingleSetting<bool> CustomWindowCaptionEnabled { get; }

    /// <summary>
    /// Gets the custom window title caption
    /// </summary>
    public ICurrentSingleSetting<string> CustomWindowCaption { get; }
}
