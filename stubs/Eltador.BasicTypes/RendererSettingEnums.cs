// Replacement for the maker's library Eltador.BasicTypes: the renderer's setting enums. Spellings the files use for the same meaning are aliases of one value;
// the first-declared (upper-case where the legacy settings files store it) spelling is the one ToString gives back, so saved names round-trip.
namespace Eltador.BasicTypes
{
    /// <summary>Render quality, from off to the best.</summary>
    public enum RenderQuality
    {
        OFF = 0,
        DRAFT = 1,
        MID = 2,
        Regular = MID,
        HIGH = 3,
        ULTRA = 4,
        EPIC = 5,
    }

    /// <summary>Camera projection of the view.</summary>
    public enum ProjectionModes
    {
        Perspective = 0,
        OnePoint = Perspective,
        TwoPoint = 1,
        TwoPointPerspective = TwoPoint,
        Orthographic = 2,
        ORTHOGRAPHIC = Orthographic,
        VerticalParallel = Orthographic,
        Panorama = 3,
        Spherical = Panorama,
    }

    /// <summary>Visual style of the rendering.</summary>
    public enum RenderingStyle
    {
        Standard = 0,
        WhiteModel = 1,
        Polystyrol = 2,
        PaperModel = 3,
        LightView = 4,
        ColorCoding = LightView,
        // The names the legacy settings converter writes (RenderingStyleEnum migration).
        NONE = Standard,
        WHITE = WhiteModel,
        POLYSTYROL = Polystyrol,
        LIGHT_VIEW = LightView,
    }

    /// <summary>Resolution of the screenshot.</summary>
    public enum ScreenshotResolution
    {
        VIEWPORT_AS_BASE = 0,
        SVGA = 1,
        HD = 2,
        FULL_HD = 3,
        QUAD_HD = 4,
        CUSTOM = 5,
        Custom = CUSTOM,
        // The capture panel's name for the free size, which may follow the viewport's aspect ratio
        // (Settings/Visual/CaptureSettingsViewModel: X editable, Y computed from X and the ratio).
        Viewport = CUSTOM,
    }

    /// <summary>Resolution (edge length in pixels) of a panorama.</summary>
    public enum PanoramaResolution
    {
        _1024 = 0,
        _2048 = 1,
        _4096 = 2,
        _8192 = 3,
    }

    /// <summary>Bitrate of a video recording.</summary>
    public enum BitrateMode
    {
        LOW = 0,
        MEDIUM = 1,
        HIGH = 2,
        VERY_HIGH = 3,
    }

    /// <summary>Frame rate of a video recording.</summary>
    public enum FramesPerSecond
    {
        FPS_24 = 0,
        FPS_25 = 1,
        FPS_30 = 2,
        FPS_60 = 3,
    }

    /// <summary>Stereo output of the renderer.</summary>
    public enum StereoMode
    {
        NONE = 0,
        None = NONE,
        VR_SBS = 1,
    }

    /// <summary>Which materials the renderer uses for the model.</summary>
    public enum MaterialSelection
    {
        Simplified = 0,
        Alternative = 1,
    }

    /// <summary>What usage data is sent.</summary>
    public enum TelemetryMode
    {
        OFF = 0,
        Off = OFF,
        ANONYMOUS = 1,
        Anonymized = ANONYMOUS,
        PERSONAL = 2,
        Personalized = PERSONAL,
    }

    /// <summary>Artistic (non-photorealistic) rendering mode.</summary>
    public enum ArtMode
    {
        None = 0,
        Sketch = 1,
        Watercolor = 2,
    }

    /// <summary>Outline drawing of the artistic modes.</summary>
    public enum ArtisticOutlines
    {
        None = 0,
        Thin = 1,
        Thick = 2,
    }

    /// <summary>Colour palette of the sketch mode.</summary>
    public enum SketchPalettes
    {
        Pencil = 0,
        Colored = 1,
    }
}
