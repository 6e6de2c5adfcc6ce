/*
 * Declares the visual settings kept in a document's visual presets, one setting type per class,
 * with its default passed to SingleValueObject<T>. Every class here is also listed by hand in
 * SettingsGroups.Visual. A new class left out of that set still joins the catalogue and so falls
 * into SettingsGroups.General instead. SettingsSerializer writes only the values a projection
 * owns, so changing a default here changes the value of every preset that never set that setting.
 */
using Eltador.BasicTypes;

namespace Eltador.EltadorSettings.Setting;

// The visual settings (SettingsGroups.Visual): stored in the visual presets of a document.
// Defaults follow the legacy settings defaults (Legacy/SettingsData).

// Rendering
public class RenderingStyle() : SingleValueObject<global::Eltador.BasicTypes.RenderingStyle>(global::Eltador.BasicTypes.RenderingStyle.Standard);
public class ArtisticMode() : SingleValueObject<ArtMode>(ArtMode.None);
/// <summary>
/// ArtisticOutlines and Palette start at default(T) of their value types, not at a named value like
/// the settings around them.
/// </summary>
public class ArtisticOutlines() : SingleValueObject<global::Eltador.BasicTypes.ArtisticOutlines>(default);
public class Palette() : SingleValueObject<SketchPalettes>(default);
/// <summary>
/// Fully qualified because, inside this namespace, RenderQuality names this class, which hides the
/// type of the same name imported from Eltador.BasicTypes. The other settings named after their
/// value type are written the same way.
/// </summary>
public class RenderQuality() : SingleValueObject<global::Eltador.BasicTypes.RenderQuality>(global::Eltador.BasicTypes.RenderQuality.ULTRA);
/// <summary>
/// ProjectionMode through DofStrength, six settings, also make up SettingsGroups.Visual_Camera, so
/// a new camera setting has to be added to both sets.
/// </summary>
public class ProjectionMode() : SingleValueObject<ProjectionModes>(ProjectionModes.Perspective);
public class TwoPointPerspectiveEnabled() : SingleValueObject<bool>(false);
/// <summary>
/// Each class name is the JSON key of its value, for example "FieldOfView":90.0 for this default.
/// Renaming a class leaves stored keys unknown; they are skipped on reading and the setting takes
/// its default.
/// </summary>
public class FieldOfView() : SingleValueObject<float>(90.0f);
public class DofAutoFocus() : SingleValueObject<bool>(true);
public class DofFocalPoint() : SingleValueObject<float>(2.0f);
public class DofStrength() : SingleValueObject<float>(0.0f);
public class AutoExposure() : SingleValueObject<bool>(true);
public class ExposureBrightness() : SingleValueObject<float>(50.0f);
public class LightViewAuto() : SingleValueObject<bool>(true);
public class LightViewMinimum() : SingleValueObject<float>(500.0f);
public class LightViewMaximum() : SingleValueObject<float>(90000.0f);
public class OutlineThickness() : SingleValueObject<float>(0.0f);
public class PolystyrolTransmission() : SingleValueObject<float>(50.0f);
public class BleedingColor() : SingleValueObject<float>(50.0f);
public class ColorGradient() : SingleValueObject<float>(50.0f);
public class ExtendedLines() : SingleValueObject<float>(0.0f);
public class Jitter() : SingleValueObject<float>(0.0f);
public class SurfaceDetail() : SingleValueObject<float>(50.0f);
/// <summary>
/// Setting a value equal to the current one raises no PropertyChanged. Two instances are equal when
/// their type and value match, so writing the default back into a setting holding it is not a
/// change.
/// </summary>
public class HatchedShadows() : SingleValueObject<bool>(false);
public class TransparentGlass() : SingleValueObject<bool>(false);

// Image
public class AutoContrast() : SingleValueObject<bool>(false);
public class TonemapHighlights() : SingleValueObject<float>(0.0f);
public class TonemapShadows() : SingleValueObject<float>(0.0f);
public class ColorTemperature() : SingleValueObject<float>(6600.0f);
public class Saturation() : SingleValueObject<float>(100.0f);
public class BloomIntensity() : SingleValueObject<float>(15.0f);
public class LensflareIntensity() : SingleValueObject<float>(50.0f);
public class VignetteIntensity() : SingleValueObject<float>(30.0f);
public class ChromaticAberration() : SingleValueObject<float>(0.25f);
public class MotionBlur() : SingleValueObject<float>(50.0f);

// Atmosphere
public class SunPower() : SingleValueObject<float>(80.0f);
public class ShadowSharpness() : SingleValueObject<float>(50.0f);
public class AmbientAmount() : SingleValueObject<float>(50.0f);
public class LightBrightness() : SingleValueObject<float>(100.0f);
public class StarsMoonPower() : SingleValueObject<float>(100.0f);
public class GodraysDensity() : SingleValueObject<float>(10.0f);
public class FogHeight() : SingleValueObject<float>(70.0f);
public class WindIntensity() : SingleValueObject<float>(0.0f);
public class WindDirectionAngle() : SingleValueObject<float>(0.0f);
public class WhiteBackground() : SingleValueObject<bool>(false);

// Sky
public class HorizonSource() : SingleValueObject<string>("[Clear]");
public class HorizonRotation() : SingleValueObject<float>(0.0f);
public class SkyboxFile() : SingleValueObject<string>(string.Empty);
public class SkyboxUseSunSpot() : SingleValueObject<bool>(false);
public class SkyboxNormalize() : SingleValueObject<bool>(true);
public class SkyboxNormalizeBrightness() : SingleValueObject<float>(2000.0f);
public class CloudDensity() : SingleValueObject<float>(50.0f);
public class CloudCirrusAmount() : SingleValueObject<float>(50.0f);
public class CloudVariety() : SingleValueObject<float>(100.0f);
public class CloudX() : SingleValueObject<float>(5000.0f);
public class CloudY() : SingleValueObject<float>(5000.0f);
public class CloudContrails() : SingleValueObject<int>(2);
public class MoonSize() : SingleValueObject<float>(100.0f);

// Capture: screenshot, video, panorama
public class ScreenshotResolution() : SingleValueObject<global::Eltador.BasicTypes.ScreenshotResolution>(global::Eltador.BasicTypes.ScreenshotResolution.FULL_HD);
public class ScreenshotResolutionX() : SingleValueObject<uint>(1920);
public class ScreenshotResolutionY() : SingleValueObject<uint>(1080);
public class ScreenshotViewportAspectRatio() : SingleValueObject<bool>(false);
public class ScreenshotAutoFileNameEnabled() : SingleValueObject<bool>(false);
/// <summary>
/// The default is looked up with Environment.GetFolderPath each time an instance is created,
/// including every default entry a projection makes. It follows the current user's Pictures folder
/// and is empty when the system has no such folder.
/// </summary>
public class ScreenshotAutoFolder() : SingleValueObject<string>(global::System.Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
public class ScreenshotDefaultExtension() : SingleValueObject<string>("png");
public class ScreenshotDepthRange() : SingleValueObject<float>(20.0f);
public class ScreenshotEdgeDetection() : SingleValueObject<bool>(false);
public class ScreenshotJsonExport() : SingleValueObject<bool>(false);
public class ExportBackgroundMask() : SingleValueObject<bool>(false);
public class ApplyAlphaChannelDuringImageExport() : SingleValueObject<bool>(false);
public class RecordBitrateMode() : SingleValueObject<BitrateMode>(BitrateMode.VERY_HIGH);
public class FramesPerSecond() : SingleValueObject<global::Eltador.BasicTypes.FramesPerSecond>(global::Eltador.BasicTypes.FramesPerSecond.FPS_30);
public class RecordFramesPerSecond() : SingleValueObject<uint>(30);
public class PanoramaResolution() : SingleValueObject<global::Eltador.BasicTypes.PanoramaResolution>(global::Eltador.BasicTypes.PanoramaResolution._2048);

// Paper model
public class PaperModelFilterType() : SingleValueObject<global::Eltador.ViewModels.PaperModel.PaperModelFilterType>(default);
public class PaperModelFilterCategories() : SingleValueObject<global::Eltador.ViewModels.PaperModel.PaperModelFilterCategories>(default);
/// <summary>
/// A JSON null is read into string settings like this one as null, since only non-nullable value
/// types reject it.
/// </summary>
public class PaperModelFilterInstances() : SingleValueObject<string>(string.Empty);
