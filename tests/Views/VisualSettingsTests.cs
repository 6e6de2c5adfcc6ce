using Eltador.BasicTypes;
using Eltador.EltadorSettings;
using Eltador.Hmd;
using Eltador.ViewModels.Settings.Visual;
using Eltador.ViewModels.Renderer;
using static Eltador.RendererApi.EltadorAPI;
using Xunit;
using Setting = Eltador.EltadorSettings.Setting;

namespace Eltador.ViewModels.Tests.Views;

/// <summary>J10, J11: the visual settings panel with its dependent locks, and the capture settings.</summary>
public class VisualSettingsTests : IDisposable
{
    private readonly ViewsHost _host = new();

    public void Dispose() => _host.Dispose();

    private ObservableSettingsData Current => _host.Resolve<ISettingsDataProvider>().CurrentSettingsData;

    [Fact]
    public async Task ChoosingSketchModeWritesTheSettingsAndSavesThemIntoTheActivePreset()
    {
        var panel = _host.Resolve<VisualSettingsViewModel>();
        var rendering = panel.RenderingSettingsViewModel;

        rendering.RenderMode = RenderModes.SKETCH;
        await panel.SaveSettingsAsync();

        Assert.Equal(RenderModes.SKETCH, rendering.RenderMode);
        Assert.Equal(ArtMode.Sketch, Current.GetValue<Setting.ArtisticMode, ArtMode>());
        Assert.Equal(RenderingStyle.Standard, Current.GetValue<Setting.RenderingStyle, RenderingStyle>());
        var manager = _host.Resolve<VisualSettingsManager>();
        Assert.False(manager.HasUnsavedChanges);
        Assert.True(manager.TryGetPresetSettingsById(manager.ActivePreset.Id, out var stored));
        Assert.True(stored.TryGetValue<Setting.ArtisticMode>(out var storedMode));
        Assert.Equal(ArtMode.Sketch, storedMode.Value);
        Assert.NotEmpty(_host.Resolve<Eltador.Cad.EmbeddedData.ICadEmbeddedData>().VisualSettingPresets.GetAllStoredData(_host.ActiveDocument));
    }

    [Fact]
    public void LightViewSlidersKeepTheirDistance()
    {
        var rendering = _host.Resolve<VisualSettingsViewModel>().RenderingSettingsViewModel;

        rendering.LightViewMaximum.ActiveValue = 5000;

        Assert.Equal(4990, rendering.MinimumSliderMaxValue);
    }

    [Fact]
    public void AHeadsetLocksFieldOfViewAndDepthOfField()
    {
        var rendering = _host.Resolve<VisualSettingsViewModel>().RenderingSettingsViewModel;
        Assert.False(rendering.FieldOfView.IsLocked);

        ((HmdState)_host.Resolve<IHmdState>()).IsEnabled = true;

        Assert.True(rendering.FieldOfView.IsLocked);
        Assert.True(rendering.DofStrength.IsLocked);
        Assert.Equal(0f, rendering.DofStrength.ActiveValue);
    }

    [Fact]
    public void LightViewStyleLocksExposureAt50()
    {
        var rendering = _host.Resolve<VisualSettingsViewModel>().RenderingSettingsViewModel;

        rendering.RenderMode = RenderModes.LIGHT_VIEW;

        Assert.True(rendering.ExposureBrightness.IsLocked);
        Assert.Equal(50f, rendering.ExposureBrightness.ActiveValue);
        Assert.True(rendering.AutoExposure.IsLocked);
    }

    [Theory]
    [InlineData("[Skybox]", "", true, true, true)]
    [InlineData("[Skybox]", "C:/sky.hdr", false, true, false)]
    [InlineData("[Clear]", "", true, false, true)]
    public void TheHorizonSourceDecidesWhichSkySettingsCanBeChanged(string source, string skyboxFile, bool rotationLocked, bool cloudsLocked, bool sunSpotLocked)
    {
        var sky = _host.Resolve<VisualSettingsViewModel>().SkySettingsViewModel;

        sky.SkyboxFile.ActiveValue = skyboxFile;
        sky.HorizonSource.ActiveValue = source;

        Assert.Equal(rotationLocked, sky.HorizonRotation.IsLocked);
        Assert.Equal(cloudsLocked, sky.CloudDensity.IsLocked);
        Assert.Equal(sunSpotLocked, sky.SkyboxUseSunSpot.IsLocked);
    }

    [Fact]
    public void ACustomScreenshotSizeOutsideTheLimitsIsShownButNotStored()
    {
        var capture = _host.Resolve<VisualSettingsViewModel>().CaptureSettingsViewModel;
        capture.ScreenshotResolution.ActiveValue = ScreenshotResolution.CUSTOM;
        var x = (IValidatedCurrentSingleSetting<uint>)capture.ScreenshotResolutionX;

        capture.ScreenshotResolutionX.ActiveValue = 1200;
        capture.ScreenshotResolutionX.ActiveValue = 450;

        Assert.Equal(450u, capture.ScreenshotResolutionX.ActiveValue);
        Assert.Equal(1200u, Current.GetValue<Setting.ScreenshotResolutionX, uint>());
        var result = x.Validate(450u);
        Assert.False(result.IsValid);
        Assert.StartsWith("ScreenshotResolutionX must be between 500 and 8192", result.ErrorContent?.ToString());
    }

    [Theory]
    [InlineData("jpg", true)]
    [InlineData("png", false)]
    public void AlphaChannelIsOfferedOnlyForFormatsThatHaveOne(string extension, bool locked)
    {
        var capture = _host.Resolve<VisualSettingsViewModel>().CaptureSettingsViewModel;

        capture.ScreenshotDefaultExtension.ActiveValue = extension;

        Assert.Equal(locked, capture.ApplyAlphaChannelDuringImageExport.IsLocked);
    }
}
