/*
 * Builds a new SettingsData from a legacy settings file. It reads the file through the legacy
 * settings provider and copies each value into a typed Setting entry. Most values pass through
 * unchanged, but three groups are derived. The projection mode is added only when two-point
 * perspective was enabled. The horizon source is resolved against the textures the horizon
 * provider offers, and a skybox can override it. The custom branding entries are first reset to
 * defaults and are taken from the file only when the session manager reports a license for
 * ProductId.Eltador. The three collaborators are injected once and only read, and each Import call
 * builds a fresh SettingsData.
 */
using System.Linq;
using Eltador.BasicTypes;
using Eltador.License.Services;
using Eltador.ViewModels;

namespace Eltador.EltadorSettings;

public class LegacySettingsImporter : ILegacySettingsImporter
{
    private readonly IHorizonTexturesProvider _horizonTexturesProvider;
    private readonly IChaosSessionManager _chaosSessionManager;
    private readonly Legacy.ISettingsProvider _settingsProvider;

    public LegacySettingsImporter(
        IHorizonTexturesProvider horizonTexturesProvider,
        IChaosSessionManager chaosSessionManager,
        Legacy.ISettingsProvider settingsProvider)
    {
        // The dependencies are stored without checks, so a null one only fails when Import first
        // calls it.
        _horizonTexturesProvider = horizonTexturesProvider;
        _chaosSessionManager = chaosSessionManager;
        _settingsProvider = settingsProvider;
    }

    /// <summary>
    /// This is the extension of legacy settings files; Import does not check filePath against it.
    /// </summary>
    public const string LegacySettingsFileExtension = ".xml";

    /// <summary>
    /// Anything the provider's Read throws propagates out of this method, because there is no
    /// handling here. The entries are set in a fixed order, and later writes to the same setting
    /// type come after earlier ones.
    /// </summary>
    public SettingsData Import(string filePath)
    {
        var legacySettingsData = _settingsProvider.Read(filePath);
        var settings = new SettingsData();
        // Straight one-to-one copies, which require each legacy property type to be assignable to
        // its Setting's Value. DofAutofocus maps to DofAutoFocus despite the different casing.
        settings.Set(new Setting.ShowOnScreenHelp { Value = legacySettingsData.ShowOnScreenHelp });
        settings.Set(new Setting.MaterialSelection { Value = legacySettingsData.MaterialSelection });
        settings.Set(new Setting.DofFocalPoint { Value = legacySettingsData.DofFocalPoint });
        settings.Set(new Setting.FieldOfView { Value = legacySettingsData.FieldOfView });
        settings.Set(new Setting.StereoMode { Value = legacySettingsData.StereoMode });
        settings.Set(new Setting.GrassRendering { Value = legacySettingsData.GrassRendering });
        settings.Set(new Setting.RenderingStyle { Value = legacySettingsData.RenderingStyle });
        // When the legacy flag is false, no ProjectionMode entry is written at all, so
        // SettingsData keeps whatever it holds by default rather than getting an explicit value.
        if (legacySettingsData.TwoPointPrespectiveEnabled)
        {
            settings.Set(new Setting.ProjectionMode { Value = ProjectionModes.TwoPoint });
        }
        settings.Set(new Setting.ReplaceRpc { Value = legacySettingsData.ReplaceRpc });
        settings.Set(new Setting.CloudDensity { Value = legacySettingsData.CloudDensity });
        settings.Set(new Setting.SunPower { Value = legacySettingsData.SunPower });
        settings.Set(new Setting.DofAutoFocus { Value = legacySettingsData.DofAutofocus });
        settings.Set(new Setting.DofStrength { Value = legacySettingsData.DofStrength });
        settings.Set(new Setting.SkyboxFile { Value = legacySettingsData.SkyboxFile });
        settings.Set(new Setting.SkyboxUseSunSpot { Value = legacySettingsData.SkyboxUseSunSpot });
        settings.Set(new Setting.SkyboxNormalize { Value = legacySettingsData.SkyboxNormalize });
        settings.Set(new Setting.SkyboxNormalizeBrightness { Value = legacySettingsData.SkyboxNormalizeBrightness });

        // Picks the single texture whose file name ends with the legacy plate name.
        // An empty plate name, or two or more matching textures, falls back to clear.
        var horizonMatches = _horizonTexturesProvider.GetAvailableTextures()
            .Where(x => !string.IsNullOrEmpty(legacySettingsData.HorizonPlate) && x.FileName.EndsWith(legacySettingsData.HorizonPlate))
            .Take(2)
            .ToList();
        // Take(2) stops the scan after a second hit, which is enough to tell one match from
        // several. EndsWith here uses a culture-sensitive comparison, so it is also
        // case-sensitive. For example, with plate "Sunset.png" and textures "a/Sunset.png" and
        // "b/Sunset.png", the count is 2, horizon is null, and the source becomes clear.
        var horizon = horizonMatches.Count == 1 ? horizonMatches[0] : null;
        // A legacy plate named exactly "Clear" forces the clear source even if a texture happened
        // to match. In the clear branch, HorizonRotation is not written, so the plate rotation is
        // dropped.
        if (horizon is null || legacySettingsData.HorizonPlate == "Clear")
        {
            settings.Set(new Setting.HorizonSource { Value = "[Clear]" });
        }
        else
        {
            // The texture's Id, not its file name, is stored as the source, and the legacy plate
            // rotation goes with it.
            settings.Set(new Setting.HorizonSource { Value = horizon.Id });
            settings.Set(new Setting.HorizonRotation { Value = legacySettingsData.HorizonPlateRotation });
        }
        // This runs after the plate block and writes both source and rotation again. An enabled
        // skybox therefore replaces whichever plate outcome came before, and the rotation comes
        // from SkyboxRotation instead of HorizonPlateRotation.
        if (legacySettingsData.SkyboxFromFile)
        {
            settings.Set(new Setting.HorizonSource { Value = "[Skybox]" });
            settings.Set(new Setting.HorizonRotation { Value = legacySettingsData.SkyboxRotation });
        }

        // The remaining rendering, screenshot, recording, post-processing, input, cloud, light and
        // spectator values are copied one-to-one, with no conversion or range checks.
        settings.Set(new Setting.RenderSoundSources { Value = legacySettingsData.RenderSoundSources });
        settings.Set(new Setting.ScreenshotResolutionX { Value = legacySettingsData.ScreenshotResolutionX });
        settings.Set(new Setting.ScreenshotResolutionY { Value = legacySettingsData.ScreenshotResolutionY });
        settings.Set(new Setting.ScreenshotViewportAspectRatio { Value = legacySettingsData.ScreenshotViewportAspectRatio });
        settings.Set(new Setting.ScreenshotAutoFileNameEnabled { Value = legacySettingsData.ScreenshotAutoFileNameEnabled });
        settings.Set(new Setting.ScreenshotDefaultExtension { Value = legacySettingsData.ScreenshotDefaultExtension });
        settings.Set(new Setting.ScreenshotDepthRange { Value = legacySettingsData.ScreenshotDepthRange });
        settings.Set(new Setting.ScreenshotResolution { Value = legacySettingsData.ScreenshotResolution });
        settings.Set(new Setting.ScreenshotAutoFolder { Value = legacySettingsData.ScreenshotAutoFolder });
        settings.Set(new Setting.ExportBackgroundMask { Value = legacySettingsData.ExportBackgroundMask });
        settings.Set(new Setting.RecordBitrateMode { Value = legacySettingsData.RecordBitrateMode });
        settings.Set(new Setting.FramesPerSecond { Value = legacySettingsData.FramesPerSecond });
        settings.Set(new Setting.PanoramaResolution { Value = legacySettingsData.PanoramaResolution });
        settings.Set(new Setting.TonemapHighlights { Value = legacySettingsData.TonemapHighlights });
        settings.Set(new Setting.TonemapShadows { Value = legacySettingsData.TonemapShadows });
        settings.Set(new Setting.ColorTemperature { Value = legacySettingsData.ColorTemperature });
        settings.Set(new Setting.MouseSmoothing { Value = legacySettingsData.MouseSmoothing });
        settings.Set(new Setting.OutlineThickness { Value = legacySettingsData.OutlineThickness });
        settings.Set(new Setting.BloomIntensity { Value = legacySettingsData.BloomIntensity });
        settings.Set(new Setting.AmbientAmount { Value = legacySettingsData.AmbientAmount });
        settings.Set(new Setting.LensflareIntensity { Value = legacySettingsData.LensflareIntensity });
        settings.Set(new Setting.VignetteIntensity { Value = legacySettingsData.VignetteIntensity });
        settings.Set(new Setting.GodraysDensity { Value = legacySettingsData.GodraysDensity });
        settings.Set(new Setting.FogHeight { Value = legacySettingsData.FogHeight });
        settings.Set(new Setting.AutoContrast { Value = legacySettingsData.AutoContrast });
        settings.Set(new Setting.PolystyrolTransmission { Value = legacySettingsData.PolystyrolTransmission });
        settings.Set(new Setting.MotionBlur { Value = legacySettingsData.MotionBlur });
        settings.Set(new Setting.Saturation { Value = legacySettingsData.Saturation });
        settings.Set(new Setting.MouseSpeedMultiplier { Value = legacySettingsData.MouseSpeedMultiplier });
        settings.Set(new Setting.CameraMovementSmoothing { Value = legacySettingsData.CameraMovementSmoothing });
        settings.Set(new Setting.ChromaticAberration { Value = legacySettingsData.ChromaticAberration });
        settings.Set(new Setting.MoveSpeedMultiplier { Value = legacySettingsData.MoveSpeedMultiplier });
        settings.Set(new Setting.MouseInvertX { Value = legacySettingsData.MouseInvertX });
        settings.Set(new Setting.MouseInvertY { Value = legacySettingsData.MouseInvertY });
        settings.Set(new Setting.GamepadInvertY { Value = legacySettingsData.GamepadInvertY });
        settings.Set(new Setting.LightViewAuto { Value = legacySettingsData.LightViewAuto });
        settings.Set(new Setting.LightViewMinimum { Value = legacySettingsData.LightViewMinimum });
        settings.Set(new Setting.LightViewMaximum { Value = legacySettingsData.LightViewMaximum });
        settings.Set(new Setting.AutoExposure { Value = legacySettingsData.AutoExposure });
        settings.Set(new Setting.ExposureBrightness { Value = legacySettingsData.ExposureBrightness });
        settings.Set(new Setting.CloudCirrusAmount { Value = legacySettingsData.CloudCirrusAmount });
        settings.Set(new Setting.CloudVariety { Value = legacySettingsData.CloudVariety });
        settings.Set(new Setting.CloudX { Value = legacySettingsData.CloudX });
        settings.Set(new Setting.CloudY { Value = legacySettingsData.CloudY });
        settings.Set(new Setting.CloudContrails { Value = legacySettingsData.CloudContrails });
        settings.Set(new Setting.StarsMoonPower { Value = legacySettingsData.StarsMoonPower });
        settings.Set(new Setting.ShadowSharpness { Value = legacySettingsData.ShadowSharpness });
        settings.Set(new Setting.MoonSize { Value = legacySettingsData.MoonSize });
        settings.Set(new Setting.SpectatorHeight { Value = legacySettingsData.SpectatorHeight });
        settings.Set(new Setting.SpectatorWidth { Value = legacySettingsData.SpectatorWidth });
        settings.Set(new Setting.LightBrightness { Value = legacySettingsData.LightBrightness });
        // The branding entries are written with defaults before the license check, so every import
        // contains them even without a license. The defaults are empty paths, anchor 7, and a
        // disabled empty caption.
        settings.Set(new Setting.CustomLoadingScreenFile { Value = string.Empty });
        settings.Set(new Setting.CustomUiOverlayFile { Value = string.Empty });
        settings.Set(new Setting.CustomUiOverlayAnchor { Value = 7 });
        settings.Set(new Setting.CustomIconFile { Value = string.Empty });
        settings.Set(new Setting.CustomWindowCaptionEnabled { Value = false });
        settings.Set(new Setting.CustomWindowCaption { Value = string.Empty });
        // Only when licensed are the legacy branding values taken. Each file path is copied only
        // if its matching enable flag is true; otherwise the empty default set above remains. For
        // example, when licensed with CustomIconEnabled false, CustomIconFile stays string.Empty.
        if (_chaosSessionManager.HasLicense(ProductId.Eltador)) {
            if (legacySettingsData.CustomLoadingScreenEnabled) {
                settings.Set(new Setting.CustomLoadingScreenFile { Value = legacySettingsData.CustomLoadingScreenFile });
            }
            if (legacySettingsData.CustomUiOverlayEnabled) {
                settings.Set(new Setting.CustomUiOverlayFile { Value = legacySettingsData.CustomUiOverlayFile });
            }
            // Unlike the file paths, the anchor and both caption values are copied without a flag
            // check once licensed. The caption text is copied even when CustomWindowCaptionEnabled
            // is false.
            settings.Set(new Setting.CustomUiOverlayAnchor { Value = legacySettingsData.CustomUiOverlayAnchor });
            if (legacySettingsData.CustomIconEnabled) {
                settings.Set(new Setting.CustomIconFile { Value = legacySettingsData.CustomIconFile });
            }
            settings.Set(new Setting.CustomWindowCaptionEnabled { Value = legacySettingsData.CustomWindowCaptionEnabled });
            settings.Set(new Setting.CustomWindowCaption { Value = legacySettingsData.CustomWindowCaption });
        }
        // These last three values are copied whether or not the license check passed.
        settings.Set(new Setting.RenderQuality { Value = legacySettingsData.RenderQuality });
        settings.Set(new Setting.AutoResolution { Value = legacySettingsData.AutoResolution });
        settings.Set(new Setting.WhiteBackground { Value = legacySettingsData.WhiteBackground });

        // The caller receives the populated SettingsData; nothing is saved or cached by this
        // class.
        return settings;
    }
}
