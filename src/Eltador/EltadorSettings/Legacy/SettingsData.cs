/*
 * Holds the user settings as public fields, each initialized to its default, and DefaultSettings
 * is one instance built from those defaults. They are fields rather than properties, which lets
 * SettingsSanitizer pass them by ref. Names such as SpectatorHeight, OutlineThickness,
 * RenderingStyle and ChromaticAberration match the element names SettingsConverter writes.
 */
using System.Xml.Serialization;
using Eltador.BasicTypes;

namespace Eltador.EltadorSettings.Legacy
{
    // when adding values, also adapt SettingsConverter and its tests to consider correct conversions if
    // a file with an older version is given.
    public class SettingsData
    {
        /// <summary>
        /// A single shared instance whose fields are public and writable, so any change made
        /// through it is seen by every later reader.
        /// </summary>
        public static SettingsData DefaultSettings { get; } = new SettingsData();
        
        public bool ShowOnScreenHelp = true;
        
        public MaterialSelection MaterialSelection;
        
        public float DofFocalPoint = 2.0f;
        public StereoMode StereoMode;
        public float FieldOfView = 90.0f;
        public RenderingStyle RenderingStyle;
        public bool GrassRendering = true;
        public bool ReplaceRpc = true;
        public float CloudDensity = 50.0f;
        public float SunPower = 80.0f;
        public bool DofAutofocus = true;
        public bool TwoPointPrespectiveEnabled;
        public float DofStrength;
        public string SkyboxFile = string.Empty;
        /// <summary>
        /// Null until SettingsSanitizer reads SkyboxFile while SkyboxFromFile is set; if it stays
        /// null, that flag is switched off.
        /// </summary>
        public byte[] SkyboxFileContent;
        public bool SkyboxNormalize = true;
        public float SkyboxNormalizeBrightness = 2000.0f;
        public bool RenderSoundSources = true;
        public bool SkyboxFromFile;
        public bool SkyboxUseSunSpot;
        /// <summary>
        /// These 1920 by 1080 defaults equal the size SettingsResolutionConverter returns for the
        /// FULL_HD default below.
        /// </summary>
        public uint ScreenshotResolutionX = 1920;
        public uint ScreenshotResolutionY = 1080;
        public bool ScreenshotViewportAspectRatio;
        public string ScreenshotDefaultExtension = "png";
        public bool ScreenshotAutoFileNameEnabled;
        public bool ScreenshotShowSafeFrameIndicator;
        public bool ExportBackgroundMask;
        public float ScreenshotDepthRange = 20.0f;
        public ScreenshotResolution ScreenshotResolution = ScreenshotResolution.FULL_HD;
        public string ScreenshotAutoFolder = string.Empty;
        public int ScreenshotHotKey_ModifierKeys = 4;
        public int ScreenshotHotKey_PureKey = 100;
        public BitrateMode RecordBitrateMode = BitrateMode.VERY_HIGH;
        public FramesPerSecond FramesPerSecond = FramesPerSecond.FPS_30;
        /// <summary>
        /// Matches step 11 of SettingsConverter, which raises _1024 to _2048.
        /// </summary>
        public PanoramaResolution PanoramaResolution = PanoramaResolution._2048;
        public float ColorTemperature = 6600.0f;
        public float TonemapHighlights;
        public float TonemapShadows;
        public float OutlineThickness;
        public float MouseSmoothing = 1.5f;
        public float BloomIntensity = 15.0f;
        public float SkyboxRotation;
        public float AmbientAmount = 50.0f;
        public float LensflareIntensity = 50.0f;
        public float VignetteIntensity = 30.0f;
        public float GodraysDensity = 10.0f;
        public float FogHeight = 70.0f;
        public float PolystyrolTransmission = 50.0f;
        public bool AutoContrast;
        /// <summary>
        /// A slider value; step 7 of SettingsConverter maps an old true to 100.0 and false to 0.0.
        /// </summary>
        public float MotionBlur = 50.0f;
        public float Saturation = 100.0f;
        public float MouseSpeedMultiplier = 1.0f;
        /// <summary>
        /// Step 11 of SettingsConverter multiplies older values by 100, so 0.3 becomes 30.
        /// </summary>
        public float ChromaticAberration = 0.25f;
        public float MoveSpeedMultiplier = 1.0f;
        public float CameraMovementSmoothing;
        public bool MouseInvertX;
        public bool MouseInvertY;
        public bool GamepadInvertY;
        public bool SpaceMouseInvert = true;
        public bool LightViewAuto = true;
        public float LightViewMinimum = 500f;
        public float LightViewMaximum = 90000f;
        public bool AutoExposure = true;
        public float ExposureBrightness = 50.0f;
        public float CloudCirrusAmount = 50.0f;
        public float CloudVariety = 100.0f;
        public float CloudX = 5000.0f;
        public float CloudY = 5000.0f;
        public int CloudContrails = 2;
        public float StarsMoonPower = 100.0f;
        public float ShadowSharpness = 50.0f;
        public float MoonSize = 100.0f;
        /// <summary>
        /// Step 8 of SettingsConverter multiplies older values by 3.6.
        /// </summary>
        public float HorizonPlateRotation;
        public float SpectatorHeight = 1.68f;
        public float SpectatorWidth = 0.5f;
        public float LightBrightness = 100.0f;
        public string HorizonPlate = "whiteGround.png";
        public bool CustomLoadingScreenEnabled;
        public string CustomLoadingScreenFile = string.Empty;
        /// <summary>
        /// Like the other byte array fields, SettingsSanitizer fills this only while the matching
        /// Enabled flag is set.
        /// </summary>
        public byte[] CustomLoadingScreenFileContent;
        public bool CustomUiOverlayEnabled;
        public string CustomUiOverlayFile = string.Empty;
        public byte[] CustomUiOverlayFileContent;
        public int CustomUiOverlayAnchor = 7;
        public bool CustomWindowCaptionEnabled;
        public string CustomWindowCaption = string.Empty;
        public bool CustomIconEnabled;
        public string CustomIconFile = string.Empty;
        public byte[] CustomIconFileContent;

        public bool WhiteBackground;
        public bool DisplayHiddenUi;

        /// <summary>
        /// Step 2 of SettingsConverter turns the older RestmodeConvergenceFrames into this value.
        /// </summary>
        public RenderQuality RenderQuality = RenderQuality.ULTRA;
        public bool AutoResolution = true;
    }
}
