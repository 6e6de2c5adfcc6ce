using Eltador.BasicTypes;
using Eltador.EltadorSettings;
using Eltador.ViewModels.Auralization;
using Eltador.ViewModels.PaperModel;
using Eltador.ViewModels.Settings.RendererWindow;
using Eltador.ViewModels.Settings.Visual;
using Xunit;
using Setting = Eltador.EltadorSettings.Setting;

namespace Eltador.ViewModels.Tests.Views;

/// <summary>J12-J14: paper-model filter, renderer-window customisation (licence-gated), devices and preferences.</summary>
public class RendererWindowSettingsTests : IDisposable
{
    private readonly ViewsHost _host = new();

    public void Dispose() => _host.Dispose();

    private ObservableSettingsData Current => _host.Resolve<ISettingsDataProvider>().CurrentSettingsData;

    [Fact]
    public async Task SelectedAssetInstancesBecomeThePaperModelFilter()
    {
        await _host.StartSessionAsync();
        var paperModel = _host.Resolve<PaperModelSettingsViewModel>();
        var first = new CadPersistentId(["wall", "1"]);
        var second = new CadPersistentId(["wall", "2"]);

        paperModel.AddAssetSelection(Guid.NewGuid(), [first, second]);
        paperModel.IsFilterInverted = true;

        var stored = PaperModelConvert.Parse(Current.GetValue<Setting.PaperModelFilterInstances, string>()).ToArray();
        Assert.Equal([first, second], stored);
        Assert.Equal(PaperModelFilterType.Exclusion, Current.GetValue<Setting.PaperModelFilterType, PaperModelFilterType>());
    }

    [Fact]
    public void CustomisationIsOffWhileTheLicenceRefusesTheFeature()
    {
        var customization = _host.Resolve<CustomizationSettingsViewModel>();

        Assert.False(customization.CustomizationEnabled);
    }

    [Fact]
    public void CustomFilesAreWrittenToTheSettingsAndMissingOnesAreFlagged()
    {
        var customization = _host.Resolve<CustomizationSettingsViewModel>();
        var icon = Path.Combine(_host.Root, "icon.png");
        File.WriteAllBytes(icon, [1, 2, 3]);

        customization.CustomIconFile.FilePath = icon;
        Assert.Equal(icon, Current.GetValue<Setting.CustomIconFile, string>());

        var missing = Path.Combine(_host.Root, "gone.png");
        Current.SetValue<Setting.CustomLoadingScreenFile, string>(missing);
        customization.CustomLoadingScreenFile.FileData = Current.CreateProperty<Setting.CustomLoadingScreenFile, string>();
        Assert.True(customization.CustomLoadingScreenFile.IsFileMissing);
        Assert.Contains(missing, customization.CustomLoadingScreenFile.ErrorMessage);
        Assert.False(customization.CustomIconFile.IsFileMissing);

        customization.CustomWindowCaptionEnabled.ActiveValue = true;
        customization.CustomWindowCaptionEnabled.ActiveValue = false;
        Assert.True(customization.CustomWindowCaption.IsLocked);
    }

    [Fact]
    public void StereoCannotBeSwitchedOnInAnArtisticMode()
    {
        var devices = _host.Resolve<DevicesSettingsViewModel>();
        Assert.True(devices.IsStereoModeEnabled);
        Assert.Null(devices.ErrorMessage);

        Current.SetValue<Setting.ArtisticMode, ArtMode>(ArtMode.Sketch);

        Assert.False(devices.IsStereoModeEnabled);
        Assert.NotNull(devices.ErrorMessage);
    }

    [Fact]
    public void AuralizationSwitchDrivesTheLogicAndLocksSoundSources()
    {
        var preferences = _host.Resolve<PreferencesSettingsViewModel>();
        Assert.True(preferences.AuralizationLogic.IsAuralizationSupported);

        preferences.IsAuralizationEnabled.ActiveValue = true;
        Assert.True(_host.Resolve<IAuralizationLogic>().IsAuralizationEnabled);
        Assert.False(preferences.RenderSoundSources.IsLocked);

        preferences.IsAuralizationEnabled.ActiveValue = false;
        Assert.False(preferences.AuralizationLogic.IsAuralizationEnabled);
        Assert.True(preferences.RenderSoundSources.IsLocked);
    }
}
