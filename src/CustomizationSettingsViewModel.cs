/*
 * Exposes the branding settings (loading screen, UI overlay and its anchor, icon, window caption)
 * and a CustomizationEnabled flag that mirrors the license's exe-export feature. Handlers keep the
 * flag, the caption lock and CustomOverlayUri current as the license or the settings change.
 */
using System;
using System.ComponentModel;
using Eltador.EltadorSettings;
using Eltador.EltadorSettings.Setting;
using Eltador.License;

namespace Eltador.ViewModels;

public class CustomizationSettingsViewModel : ObservableObject
{
    private readonly ILicenseLogic _licenseLogic;

    private bool _customizationEnabled;

    public ICurrentSingleSetting<string> CustomLoadingScreenFile { get; }

    public ICurrentSingleSetting<string> CustomUiOverlayFile { get; }

    public ICurrentSingleSetting<int> CustomUiOverlayAnchor { get; }

    public ICurrentSingleSetting<string> CustomIconFile { get; }

    public ICurrentSingleSetting<bool> CustomWindowCaptionEnabled { get; }

    public ICurrentSingleSetting<string> CustomWindowCaption { get; }

    public Uri CustomOverlayUri
    {
        get
        {
            // A null or empty value yields null. Any other value must be an absolute URI or path,
            // since the Uri constructor with UriKind.Absolute throws UriFormatException for a
            // relative one such as overlay.png.
            if (!string.IsNullOrEmpty(CustomUiOverlayFile.ActiveValue))
            {
                return new Uri(CustomUiOverlayFile.ActiveValue, UriKind.Absolute);
            }
            return null;
        }
    }

    public CustomizationSettingsViewModel(SettingsDataProvider provider, ILicenseLogic licenseLogic)
    {
        _licenseLogic = licenseLogic;
        // The flag is read once here, before the license subscription below; after that, the
        // handler keeps it updated.
        CustomizationEnabled = licenseLogic.IsFeatureExeExportAvailable;
        ObservableSettingsData currentSettingsData = provider.CurrentSettingsData;
        CustomLoadingScreenFile = SettingsPropertyCreator.CreateProperty<CustomLoadingScreenFile, string>(currentSettingsData);
        CustomUiOverlayFile = SettingsPropertyCreator.CreateProperty<global::Eltador.EltadorSettings.Setting.CustomUiOverlayFile, string>(currentSettingsData);
        CustomUiOverlayAnchor = SettingsPropertyCreator.CreateProperty<global::Eltador.EltadorSettings.Setting.CustomUiOverlayAnchor, int>(currentSettingsData);
        CustomIconFile = SettingsPropertyCreator.CreateProperty<global::Eltador.EltadorSettings.Setting.CustomIconFile, string>(currentSettingsData);
        CustomWindowCaptionEnabled = SettingsPropertyCreator.CreateProperty<global::Eltador.EltadorSettings.Setting.CustomWindowCaptionEnabled, bool>(currentSettingsData);
        CustomWindowCaption = SettingsPropertyCreator.CreateProperty<global::Eltador.EltadorSettings.Setting.CustomWindowCaption, string>(currentSettingsData);
        PropertyChangedWeakEventManager.AddHandler(licenseLogic, LicenseLogic_PropertyChanged, this, new string[] { "IsFeatureExeExportAvailable" });
        CustomWindowCaptionEnabled.PropertyChanged += delegate
        {
            // Disabling the caption locks it with its current text as the locked value. This runs
            // only on later changes; the constructor applies no initial lock.
            CustomWindowCaption.SetLockedState(!CustomWindowCaptionEnabled.ActiveValue, CustomWindowCaption.ActiveValue);
        };
        PropertyChangedWeakEventManager.AddHandler(CustomUiOverlayFile, delegate
        {
            // CustomOverlayUri is computed on each read, so its change notice is raised whenever
            // the overlay file's active value changes.
            RaisePropertyChanged("CustomOverlayUri");
        }, this, new string[] { "ActiveValue" });
    }

    private void LicenseLogic_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Reads the flag from the stored license logic rather than from the event's sender or
        // arguments.
        CustomizationEnabled = _licenseLogic.IsFeatureExeExportAvailable;
    }

    public bool CustomizationEnabled
    {
        get
        {
            return _customizationEnabled;
        }
        set
        {
            SetProperty(ref _customizationEnabled, value, "CustomizationEnabled");
        }
    }
}
