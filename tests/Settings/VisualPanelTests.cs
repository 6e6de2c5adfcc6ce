/*
 * Checks how the visual settings panel's sub-view-models turn edits into stored settings and lock
 * controls that do not apply in the current state. Each test resolves the panel from the test
 * base's container, changes one or two values, and then asserts on the view-model state, on the
 * shared settings data read through Data, or on the preset manager. Locked controls can show a
 * forced value while the stored value stays unchanged, so several tests compare what a view model
 * shows with what Data holds.
 */
using Eltador.BasicTypes;
using Eltador.EltadorSettings;
using Eltador.Hmd;
using Eltador.Integration;
using Eltador.ViewModels.Renderer;
using Eltador.ViewModels.Settings.Visual;
using Xunit;
using Setting = Eltador.EltadorSettings.Setting;

namespace Eltador.ViewModels.Tests.Settings;

public class VisualPanelTests : ContainerTestBase
{
    /// <summary>
    /// Settings as the provider currently holds them; asserting here shows what was written
    /// through, as opposed to what a view model merely displays.
    /// </summary>
    private ObservableSettingsData Data => Resolve<ISettingsDataProvider>().CurrentSettingsData;

    [Fact]
    public async Task SavesEditedVisualSettingsIntoTheActivePreset()
    {
        var panel = Resolve<VisualSettingsViewModel>();
        var manager = Resolve<VisualSettingsManager>();
        await manager.CreatePresetAsync("Evening");
        var saved = 0;
        // Subscribed after the preset is created, so only saves from this point on are counted.
        manager.PresetSaved += (_, _) => saved++;

        panel.ImageSettingsViewModel.Saturation.ActiveValue = 140f;
        Assert.True(manager.HasUnsavedChanges);
        // Saved twice: the second call finds no unsaved changes, so the expected count of
        // PresetSaved stays 1.
        await panel.SaveSettingsAsync();
        await panel.SaveSettingsAsync();

        Assert.Equal(1, saved);
        Assert.False(manager.HasUnsavedChanges);
        Assert.Equal("Evening", panel.ActivePresetName);
        Assert.True(manager.TryGetPresetSettingsById(manager.ActivePreset.Id, out var stored));
        Assert.True(stored.TryGetValue(out Setting.Saturation saturation));
        Assert.Equal(140f, saturation.Value);
    }

    [Theory]
    [InlineData(RenderModes.SKETCH, ArtMode.Sketch, RenderingStyle.Standard)]
    [InlineData(RenderModes.POLYSTYROL, ArtMode.None, RenderingStyle.Polystyrol)]
    public void ARenderModeIsStoredAsArtisticModeAndRenderingStyle(RenderModes mode, ArtMode artMode, RenderingStyle style)
    {
        var rendering = Resolve<VisualSettingsViewModel>().RenderingSettingsViewModel;

        // One render mode maps to two stored settings. SKETCH becomes ArtMode.Sketch with the
        // Standard style, and POLYSTYROL becomes ArtMode.None with the Polystyrol style. Reading
        // RenderMode back must give the same mode.
        rendering.RenderMode = mode;

        Assert.Equal(artMode, Data.GetValue<Setting.ArtisticMode, ArtMode>());
        Assert.Equal(style, Data.GetValue<Setting.RenderingStyle, RenderingStyle>());
        Assert.Equal(mode, rendering.RenderMode);
    }

    [Fact]
    public void AHeadsetLocksTheFieldOfViewExposureAndImageEffects()
    {
        var panel = Resolve<VisualSettingsViewModel>();
        // Set before the headset turns on, so the test can tell the stored 60 apart from the
        // default shown while locked.
        panel.RenderingSettingsViewModel.FieldOfView.ActiveValue = 60f;

        ((HmdState)Resolve<IHmdState>()).IsEnabled = true;

        var rendering = panel.RenderingSettingsViewModel;
        Assert.True(rendering.FieldOfView.IsLocked);
        // While locked, the field of view shows its default and bloom shows 0, but the data
        // checked below still holds 60.
        Assert.Equal(new Setting.FieldOfView().DefaultValue, rendering.FieldOfView.ActiveValue);
        Assert.True(rendering.AutoExposure.IsLocked);
        Assert.True(panel.ImageSettingsViewModel.MotionBlur.IsLocked);
        Assert.Equal(0f, panel.ImageSettingsViewModel.BloomIntensity.ActiveValue);
        Assert.Equal(60f, Data.GetValue<Setting.FieldOfView, float>());

        ((HmdState)Resolve<IHmdState>()).IsEnabled = false;

        // Turning the headset off unlocks the field of view and brings the stored 60 back into
        // view.
        Assert.False(rendering.FieldOfView.IsLocked);
        Assert.Equal(60f, rendering.FieldOfView.ActiveValue);
    }

    [Fact]
    public void KeepsTheLightViewSlidersApart()
    {
        var rendering = Resolve<VisualSettingsViewModel>().RenderingSettingsViewModel;

        // A maximum of 5000 lets the minimum slider go up to 4990, and a minimum of 700 lets the
        // maximum slider go down to 710, so the two sliders stay at least 10 apart.
        rendering.LightViewMaximum.ActiveValue = 5000f;
        rendering.LightViewMinimum.ActiveValue = 700f;

        Assert.Equal(4990f, rendering.MinimumSliderMaxValue);
        Assert.Equal(710f, rendering.MaximumSliderMinValue);
    }

    [Fact]
    public void TheLightViewStyleLocksTheExposureAt50()
    {
        var rendering = Resolve<VisualSettingsViewModel>().RenderingSettingsViewModel;

        // Switching to light view locks exposure brightness at 50 and also locks auto exposure.
        rendering.RenderMode = RenderModes.LIGHT_VIEW;

        Assert.True(rendering.ExposureBrightness.IsLocked);
        Assert.Equal(50f, rendering.ExposureBrightness.ActiveValue);
        Assert.True(rendering.AutoExposure.IsLocked);
    }

    [Fact]
    public void AParallelViewHasNoFieldOfViewOrDepthOfFieldWhileATwoPointViewKeepsThem()
    {
        var rendering = Resolve<VisualSettingsViewModel>().RenderingSettingsViewModel;

        rendering.ProjectionMode.ActiveValue = ProjectionModes.TwoPoint;
        // Read before the switch, because the next line changes these locks.
        var twoPointLocked = (rendering.FieldOfView.IsLocked, rendering.DofStrength.IsLocked);
        rendering.ProjectionMode.ActiveValue = ProjectionModes.Orthographic;

        Assert.Equal((false, false), twoPointLocked);
        Assert.True(rendering.FieldOfView.IsLocked);
        // Orthographic projection shows a field of view of 0 and locks depth of field strength.
        Assert.Equal(0f, rendering.FieldOfView.ActiveValue);
        Assert.True(rendering.DofStrength.IsLocked);
    }

    [Fact]
    public void LocksImageAtmosphereAndSkySettingsThatDoNotApply()
    {
        var panel = Resolve<VisualSettingsViewModel>();

        // Three separate triggers are set. Auto contrast locks tonemap shadows at 0. Orthographic
        // projection locks godrays and zeroes fog height. A skybox horizon with no file locks
        // rotation, cloud density and normalization.
        panel.ImageSettingsViewModel.AutoContrast.ActiveValue = true;
        panel.RenderingSettingsViewModel.ProjectionMode.ActiveValue = ProjectionModes.Orthographic;
        panel.SkySettingsViewModel.HorizonSource.ActiveValue = "[Skybox]";

        Assert.True(panel.ImageSettingsViewModel.TonemapShadows.IsLocked);
        Assert.Equal(0f, panel.ImageSettingsViewModel.TonemapShadows.ActiveValue);
        Assert.True(panel.AtmosphereSettingsViewModel.GodraysDensity.IsLocked);
        Assert.Equal(0f, panel.AtmosphereSettingsViewModel.FogHeight.ActiveValue);
        Assert.True(panel.SkySettingsViewModel.HorizonRotation.IsLocked);
        Assert.True(panel.SkySettingsViewModel.CloudDensity.IsLocked);
        Assert.True(panel.SkySettingsViewModel.SkyboxNormalize.IsLocked);

        // Only the path is set and no file is written there, yet choosing it unlocks rotation and
        // normalization.
        panel.SkySettingsViewModel.SkyboxFile.ActiveValue = Path.Combine(RootFolder, "sky.hdr");

        Assert.False(panel.SkySettingsViewModel.HorizonRotation.IsLocked);
        Assert.False(panel.SkySettingsViewModel.SkyboxNormalize.IsLocked);

        // A clear horizon locks rotation again but frees cloud density.
        panel.SkySettingsViewModel.HorizonSource.ActiveValue = "[Clear]";

        Assert.True(panel.SkySettingsViewModel.HorizonRotation.IsLocked);
        Assert.False(panel.SkySettingsViewModel.CloudDensity.IsLocked);
    }

    [Fact]
    public void AFreeCaptureSizeFollowsTheViewportsAspectRatio()
    {
        // The viewport ratio is 2.0 and the free width is 3000, so the height is derived as 3000 /
        // 2.0 = 1500 and locked, while the width stays editable.
        Resolve<IViewportContextProvider>().AspectRatio = 2.0;
        var capture = Resolve<VisualSettingsViewModel>().CaptureSettingsViewModel;

        capture.ScreenshotResolution.ActiveValue = ScreenshotResolution.Viewport;
        capture.ScreenshotViewportAspectRatio.ActiveValue = true;
        capture.ScreenshotResolutionX.ActiveValue = 3000;

        Assert.True(capture.ScreenshotViewportAspectRatioIsVisible);
        Assert.False(capture.ScreenshotResolutionX.IsLocked);
        Assert.True(capture.ScreenshotResolutionY.IsLocked);
        Assert.Equal(1500u, capture.ScreenshotResolutionY.ActiveValue);

        // A fixed size preset locks the width and sets it to 1920.
        capture.ScreenshotResolution.ActiveValue = ScreenshotResolution.FULL_HD;

        Assert.True(capture.ScreenshotResolutionX.IsLocked);
        Assert.Equal(1920u, capture.ScreenshotResolutionX.ActiveValue);
    }

    [Fact]
    public void AFreeCaptureSizeFollowsTheViewportWhenItIsResized()
    {
        var viewport = Resolve<IViewportContextProvider>();
        viewport.AspectRatio = 2.0;
        var capture = Resolve<VisualSettingsViewModel>().CaptureSettingsViewModel;
        capture.ScreenshotResolution.ActiveValue = ScreenshotResolution.Viewport;
        capture.ScreenshotViewportAspectRatio.ActiveValue = true;
        capture.ScreenshotResolutionX.ActiveValue = 3000;

        // Resizing to a ratio of 1.5 recomputes the locked height from the same width: 3000 / 1.5
        // = 2000.
        viewport.AspectRatio = 1.5;

        Assert.Equal(2000u, capture.ScreenshotResolutionY.ActiveValue);
        Assert.Equal(1.5, capture.AspectRatio, 3);
    }

    [Fact]
    public void CaptureRejectsASizeOutOfRangeAndAlphaForFormatsWithoutIt()
    {
        var capture = Resolve<VisualSettingsViewModel>().CaptureSettingsViewModel;
        capture.ScreenshotResolution.ActiveValue = ScreenshotResolution.Viewport;
        // Cast to the validated interface to reach Validate.
        var width = (IValidatedCurrentSingleSetting<uint>)capture.ScreenshotResolutionX;

        // 450 is below the allowed range of 500 to 8192. The view keeps showing it, but it is not
        // written to the data.
        width.ActiveValue = 450;
        // JPG locks the alpha export option, and switching to PNG unlocks it.
        capture.ScreenshotDefaultExtension.ActiveValue = "jpg";

        Assert.Equal(450u, width.ActiveValue);
        Assert.NotEqual(450u, Data.GetValue<Setting.ScreenshotResolutionX, uint>());
        Assert.Contains("between 500 and 8192", width.Validate(450u).ErrorContent?.ToString());
        Assert.True(capture.ApplyAlphaChannelDuringImageExport.IsLocked);

        capture.ScreenshotDefaultExtension.ActiveValue = "png";

        Assert.False(capture.ApplyAlphaChannelDuringImageExport.IsLocked);
    }
}
