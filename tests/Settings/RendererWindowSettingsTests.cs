/*
 * Covers several renderer window settings panels through the settings data they share: branding
 * files and caption, the stereo mode lock under an artistic mode, sound sources tied to
 * auralization, account sign-in with the usage data choice, and general preferences that save at
 * once. Each test resolves its view model from the container, changes values through the bound
 * settings, and then reads the stored values back from the current ObservableSettingsData. Some
 * tests write straight to the data, and the panels react to those writes as well.
 */
using System.Globalization;
using Eltador.BasicTypes;
using Eltador.EltadorSettings;
using Eltador.Host;
using Eltador.ViewModels.Settings.RendererWindow;
using Xunit;
using Setting = Eltador.EltadorSettings.Setting;
using AccountSettingsViewModel = Eltador.ViewModels.Settings.AccountSettingsViewModel;
using GeneralPreferencesSettingsViewModel = Eltador.ViewModels.GeneralSettings.PreferencesSettingsViewModel;

namespace Eltador.ViewModels.Tests.Settings;

public class RendererWindowSettingsTests : ContainerTestBase
{
    /// <summary>
    /// Resolved again on each access, so every read sees the provider's current settings data.
    /// </summary>
    private ObservableSettingsData Data => Resolve<ISettingsDataProvider>().CurrentSettingsData;

    /// <summary>
    /// With the container's default setup, the customization panel reports branding as disabled.
    /// </summary>
    [Fact]
    public void BrandingStaysOffWithoutTheExeExportLicence()
    {
        var customization = Resolve<CustomizationSettingsViewModel>();

        Assert.False(customization.CustomizationEnabled);
    }

    [Fact]
    public void BrandingFilesAreStoredAndAMissingOneIsReported()
    {
        var customization = Resolve<CustomizationSettingsViewModel>();
        var overlay = Path.Combine(RootFolder, "overlay.png");
        // A one-byte file is enough for the overlay to count as present.
        File.WriteAllBytes(overlay, [1]);

        customization.CustomUiOverlayFile.FilePath = overlay;
        // A file chosen elsewhere reaches the panel as a new setting binding.
        Data.SetValue<Setting.CustomIconFile, string>(Path.Combine(RootFolder, "missing.ico"));
        customization.CustomIconFile.FileData = Data.CreateProperty<Setting.CustomIconFile, string>();
        customization.CustomWindowCaptionEnabled.ActiveValue = true;
        customization.CustomWindowCaption.ActiveValue = "Studio Walkthrough";

        Assert.Equal(overlay, Data.GetValue<Setting.CustomUiOverlayFile, string>());
        // The overlay URI is built from the stored file path.
        Assert.Equal(new Uri(overlay), customization.CustomOverlayUri);
        Assert.False(customization.CustomUiOverlayFile.IsFileMissing);
        // The icon path points to a file that was never written, so that binding reports it as
        // missing.
        Assert.True(customization.CustomIconFile.IsFileMissing);
        // The error message names the missing file.
        Assert.Contains("missing.ico", customization.CustomIconFile.ErrorMessage);
        Assert.Equal("Studio Walkthrough", Data.GetValue<Setting.CustomWindowCaption, string>());

        // Turning the caption toggle off locks the caption text field.
        customization.CustomWindowCaptionEnabled.ActiveValue = false;

        Assert.True(customization.CustomWindowCaption.IsLocked);
    }

    [Fact]
    public void StereoCannotBeSwitchedOnInAnArtisticMode()
    {
        var devices = Resolve<DevicesSettingsViewModel>();
        // Stereo starts out selectable. VR_SBS is then stored, and the value is set back to NONE
        // before the artistic mode changes.
        Assert.True(devices.IsStereoModeEnabled);
        devices.StereoMode.ActiveValue = StereoMode.VR_SBS;
        Assert.Equal(StereoMode.VR_SBS, Data.GetValue<Setting.StereoMode, StereoMode>());
        devices.StereoMode.ActiveValue = StereoMode.NONE;

        // Written straight to the data, not through the panel. The devices panel still picks up
        // the change.
        Data.SetValue<Setting.ArtisticMode, ArtMode>(ArtMode.Sketch);

        // In an artistic mode stereo can no longer be selected, and the panel explains why in
        // ErrorMessage.
        Assert.False(devices.IsStereoModeEnabled);
        Assert.False(string.IsNullOrEmpty(devices.ErrorMessage));
    }

    [Fact]
    public void SoundSourcesAreLockedOffWhileAuralizationIsOff()
    {
        var preferences = Resolve<PreferencesSettingsViewModel>();
        // Precondition: without auralization support the lock checks below would mean nothing.
        Assert.True(preferences.AuralizationLogic.IsAuralizationSupported);

        preferences.IsAuralizationEnabled.ActiveValue = true;
        Assert.True(preferences.AuralizationLogic.IsAuralizationEnabled);
        // While auralization is on, sound sources can be changed.
        Assert.False(preferences.RenderSoundSources.IsLocked);

        preferences.IsAuralizationEnabled.ActiveValue = false;

        Assert.False(preferences.AuralizationLogic.IsAuralizationEnabled);
        // Switching auralization off locks the sound source option.
        Assert.True(preferences.RenderSoundSources.IsLocked);
    }

    [Fact]
    public async Task SignsInAndOutAndStoresTheUsageDataChoice()
    {
        var account = Resolve<AccountSettingsViewModel>();
        // The account must be initialized before login.
        await account.EnsureInitializedAsync();

        await account.LoginAsync();
        Assert.True(account.IsUserLoggedIn);
        Assert.False(string.IsNullOrEmpty(account.LoggedInEmailAddress));

        account.SendAnonymizedUsageData = true;
        account.SendPersonalizedUsageData = true;
        // Both usage data choices on are stored as PERSONAL.
        Assert.Equal(TelemetryMode.PERSONAL, Data.GetValue<Setting.Telemetry, TelemetryMode>());
        account.SendAnonymizedUsageData = false;
        // Turning the anonymized choice off stores OFF and clears the personalized choice too, so
        // the personalized choice depends on the anonymized one.
        Assert.Equal(TelemetryMode.OFF, Data.GetValue<Setting.Telemetry, TelemetryMode>());
        Assert.False(account.SendPersonalizedUsageData);

        await account.LogoutAsync();
        // The logged-out state settles asynchronously, so the test polls for it.
        await WaitUntilAsync(() => !account.IsUserLoggedIn && account.LoggedInUser is null);
    }


    [Fact]
    public void GeneralPreferencesAreSavedAtOnceAndTheLanguageIsStored()
    {
        var preferences = Resolve<GeneralPreferencesSettingsViewModel>();
        var projectSettings = (HostProjectSettings)Resolve<IProjectSettings>();
        var saves = 0;
        // Counts the project settings saves caused by the two changes below.
        projectSettings.Saved += (_, _) => saves++;

        preferences.ShowFirstStepsWindow.ActiveValue = false;
        preferences.Language.ActiveValue = CultureInfo.GetCultureInfo("de-DE");

        Assert.False(projectSettings.ShowFirstStepsWindow);
        // Exactly one Saved event is raised across the two preference changes.
        Assert.Equal(1, saves);
        // The chosen culture is stored by its name.
        Assert.Equal("de-DE", Data.GetValue<Setting.Language, string>());
        // The host runs in one fixed language, so another stored one shows as that language.
        Assert.Equal(Resolve<CultureInfo>(), preferences.Language.ActiveValue);
        Assert.False(preferences.LanguageChanged);
    }
}
