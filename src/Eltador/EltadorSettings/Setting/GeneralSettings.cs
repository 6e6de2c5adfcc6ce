/*
 * Declares the user-profile settings. Each class is a setting type whose constructor passes its
 * default to SingleValueObject<T>. SettingsSerializer finds these types by reflection on this
 * namespace and keys each one by its class name. None of them is listed in SettingsGroups.Visual
 * or in the document set, so SettingsGroups.General takes in every class here, and any class added
 * later, with no further registration.
 */
using Eltador.BasicTypes;

namespace Eltador.EltadorSettings.Setting;

// The general (user-profile) settings (SettingsGroups.General): stored in the user's settings.json.
// Defaults follow the legacy settings defaults (Legacy/SettingsData) where there is one.

// User interface, language and usage data
public class Language() : SingleValueObject<string>(string.Empty);
/// <summary>
/// Telemetry and the other settings given default hold default(T) of their value type. Where that
/// type is an enum it is written by member name, so renaming a member makes stored values fail to
/// read, and they fall back to this default.
/// </summary>
public class Telemetry() : SingleValueObject<TelemetryMode>(default);
public class SendPersonalizedUsageData() : SingleValueObject<bool>(false);
public class ShowOnScreenHelp() : SingleValueObject<bool>(true);
public class ShowLightIcons() : SingleValueObject<bool>(true);
public class EnableAutoQaPerformanceLogger() : SingleValueObject<bool>(false);

// Renderer window
public class StereoMode() : SingleValueObject<global::Eltador.BasicTypes.StereoMode>(default);
public class Auralization() : SingleValueObject<bool>(false);
public class RenderSoundSources() : SingleValueObject<bool>(true);
public class KeepEltadorWindowTopmost() : SingleValueObject<bool>(false);
/// <summary>
/// A JSON null is accepted for string settings and stored as null. A null for a bool, float or int
/// setting is skipped and leaves the default. So code reading these string values can get null as
/// well as the empty default.
/// </summary>
public class CustomLoadingScreenFile() : SingleValueObject<string>(string.Empty);
public class CustomUiOverlayFile() : SingleValueObject<string>(string.Empty);
public class CustomUiOverlayAnchor() : SingleValueObject<int>(7);
public class CustomIconFile() : SingleValueObject<string>(string.Empty);
public class CustomWindowCaptionEnabled() : SingleValueObject<bool>(false);
public class CustomWindowCaption() : SingleValueObject<string>(string.Empty);

// General rendering
public class AutoResolution() : SingleValueObject<bool>(true);
public class AutoUpscaleDuringCapturing() : SingleValueObject<bool>(false);
public class GrassRendering() : SingleValueObject<bool>(true);
public class RestMode() : SingleValueObject<bool>(true);
public class RtxRaytracing() : SingleValueObject<bool>(false);
public class UseDlss() : SingleValueObject<bool>(false);
public class UseRayTracedArtificialLights() : SingleValueObject<bool>(false);
public class UseRaytracedSunShadows() : SingleValueObject<bool>(false);
public class UseNvidiaShadowDenoiser() : SingleValueObject<bool>(false);
public class SwrtRayTracedSunShadowsWalkthrough() : SingleValueObject<bool>(false);

// Input
public class MouseSpeedMultiplier() : SingleValueObject<float>(1.0f);
/// <summary>
/// Float values are read and written with the invariant culture, so 1.5 is stored as 1.5 whatever
/// the system locale.
/// </summary>
public class MoveSpeedMultiplier() : SingleValueObject<float>(1.0f);
public class MouseSmoothing() : SingleValueObject<float>(1.5f);
public class CameraMovementSmoothing() : SingleValueObject<float>(0.0f);
public class MouseInvertX() : SingleValueObject<bool>(false);
public class MouseInvertY() : SingleValueObject<bool>(false);
public class GamepadInvertY() : SingleValueObject<bool>(false);
public class UseSpaceMouse() : SingleValueObject<bool>(true);
public class SpectatorHeight() : SingleValueObject<float>(1.68f);
public class SpectatorWidth() : SingleValueObject<float>(0.5f);
public class ScreenshotHotKeyModifierKeys() : SingleValueObject<int>(4);
public class ScreenshotHotKeyPurePhysicalKey() : SingleValueObject<int>(100);

// CAD export and views
public class MaterialSelection() : SingleValueObject<global::Eltador.BasicTypes.MaterialSelection>(default);
public class ReplaceRpc() : SingleValueObject<bool>(true);
public class DisplayRevitFilters() : SingleValueObject<bool>(false);
public class ExportViewGeometryWithinSameProject() : SingleValueObject<bool>(false);

// Assets and materials
public class LastUsedAssetSource() : SingleValueObject<global::Eltador.Cad.Assets.AssetSourceType>(default);
public class LocalAssetsDirectory() : SingleValueObject<string>(string.Empty);
public class UseOfflineAssets() : SingleValueObject<bool>(false);
public class ImportedTexturesPath() : SingleValueObject<string>(string.Empty);
