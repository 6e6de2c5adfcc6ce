using System.Collections.Generic;
using System.Linq;

namespace Eltador.EltadorSettings;

/// <summary>
/// Groups of setting types, used as scopes when settings are loaded, saved or applied.
/// </summary>
public static class SettingsGroups
{
    /// <summary>
    /// The visual settings, which the visual presets of a document hold.
    /// </summary>
    public static readonly ISet<Type> Visual = new HashSet<Type>
    {
        // Rendering
        typeof(Setting.RenderingStyle), typeof(Setting.ArtisticMode), typeof(Setting.ArtisticOutlines), typeof(Setting.Palette),
        typeof(Setting.RenderQuality), typeof(Setting.ProjectionMode), typeof(Setting.TwoPointPerspectiveEnabled),
        typeof(Setting.FieldOfView), typeof(Setting.DofAutoFocus), typeof(Setting.DofFocalPoint), typeof(Setting.DofStrength),
        typeof(Setting.AutoExposure), typeof(Setting.ExposureBrightness), typeof(Setting.LightViewAuto),
        typeof(Setting.LightViewMinimum), typeof(Setting.LightViewMaximum), typeof(Setting.OutlineThickness),
        typeof(Setting.PolystyrolTransmission), typeof(Setting.BleedingColor), typeof(Setting.ColorGradient),
        typeof(Setting.ExtendedLines), typeof(Setting.Jitter), typeof(Setting.SurfaceDetail), typeof(Setting.HatchedShadows),
        typeof(Setting.TransparentGlass),
        // Image
        typeof(Setting.AutoContrast), typeof(Setting.TonemapHighlights), typeof(Setting.TonemapShadows),
        typeof(Setting.ColorTemperature), typeof(Setting.Saturation), typeof(Setting.BloomIntensity),
        typeof(Setting.LensflareIntensity), typeof(Setting.VignetteIntensity), typeof(Setting.ChromaticAberration),
        typeof(Setting.MotionBlur),
        // Atmosphere
        typeof(Setting.SunPower), typeof(Setting.ShadowSharpness), typeof(Setting.AmbientAmount), typeof(Setting.LightBrightness),
        typeof(Setting.StarsMoonPower), typeof(Setting.GodraysDensity), typeof(Setting.FogHeight), typeof(Setting.WindIntensity),
        typeof(Setting.WindDirectionAngle), typeof(Setting.WhiteBackground),
        // Sky
        typeof(Setting.HorizonSource), typeof(Setting.HorizonRotation), typeof(Setting.SkyboxFile), typeof(Setting.SkyboxUseSunSpot),
        typeof(Setting.SkyboxNormalize), typeof(Setting.SkyboxNormalizeBrightness), typeof(Setting.CloudDensity),
        typeof(Setting.CloudCirrusAmount), typeof(Setting.CloudVariety), typeof(Setting.CloudX), typeof(Setting.CloudY),
        typeof(Setting.CloudContrails), typeof(Setting.MoonSize),
        // Capture
        typeof(Setting.ScreenshotResolution), typeof(Setting.ScreenshotResolutionX), typeof(Setting.ScreenshotResolutionY),
        typeof(Setting.ScreenshotViewportAspectRatio), typeof(Setting.ScreenshotAutoFileNameEnabled),
        typeof(Setting.ScreenshotAutoFolder), typeof(Setting.ScreenshotDefaultExtension), typeof(Setting.ScreenshotDepthRange),
        typeof(Setting.ScreenshotEdgeDetection), typeof(Setting.ScreenshotJsonExport), typeof(Setting.ExportBackgroundMask),
        typeof(Setting.ApplyAlphaChannelDuringImageExport), typeof(Setting.RecordBitrateMode), typeof(Setting.FramesPerSecond),
        typeof(Setting.RecordFramesPerSecond), typeof(Setting.PanoramaResolution),
        // Paper model
        typeof(Setting.PaperModelFilterType), typeof(Setting.PaperModelFilterCategories), typeof(Setting.PaperModelFilterInstances),
    };

    /// <summary>
    /// The visual settings of the camera, applied again to the renderer after the view changes.
    /// </summary>
    public static readonly ISet<Type> Visual_Camera = new HashSet<Type>
    {
        typeof(Setting.ProjectionMode), typeof(Setting.TwoPointPerspectiveEnabled), typeof(Setting.FieldOfView),
        typeof(Setting.DofAutoFocus), typeof(Setting.DofFocalPoint), typeof(Setting.DofStrength),
    };

    /// <summary>
    /// Settings kept with a CAD document or its local collaboration store, not in the user profile.
    /// </summary>
    private static readonly ISet<Type> Document = new HashSet<Type>
    {
        typeof(Setting.CollaborationIssuesSource), typeof(Setting.CollaborationLocalSettingsGuid),
        typeof(Setting.CollaborationUsername), typeof(Setting.BimTrackProjectId),
    };

    /// <summary>
    /// The general (user-profile) settings: every catalogue setting that is neither visual nor
    /// kept with a document. They are saved in the user's settings file.
    /// </summary>
    public static readonly ISet<Type> General = new HashSet<Type>(
        SettingsSerializer.CatalogueTypes.Where(t => !Visual.Contains(t) && !Document.Contains(t)));
}
