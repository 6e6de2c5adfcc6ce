// Stand-in for the renderer's API (Eltador.RendererApi): plain data types passed to and from the renderer.
using GlmSharp;

namespace Eltador.RendererApi;

public interface IVisualEffect { }

/// <summary>A colour overlay on an entity (hover, selection, massing effects).</summary>
public class ColorEffect : IVisualEffect
{
    public ColorEffect() { }
    public ColorEffect(vec4 color) { Color = color; }
    public vec4 Color { get; set; }
    public float Intensity { get; set; } = 1f;
}

public class ProjectLocation
{
    public string? Name { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double NorthAngle { get; set; }
    public double TimeZone { get; set; }
}

public record struct GrassParams
{
    public float Height;
    public float HeightVariation;
    public float Width;
    public float Density;
    public float Bend;

    public static GrassParams Default => new() { Height = 0.05f, HeightVariation = 0.5f, Width = 1f, Density = 1f, Bend = 0.3f };
}

public static class GrassParamsExtensions
{
    /// <summary>Carpet is short, dense, even grass: a tenth of the height, no height variation, no bend.</summary>
    public static GrassParams ConvertToCarpetMaterial(this GrassParams grass) =>
        grass with { Height = grass.Height * 0.1f, HeightVariation = 0f, Density = Math.Max(grass.Density, 1f) * 2f, Bend = 0f };
}

public record struct WaterParams
{
    public float WaterColorR, WaterColorG, WaterColorB;
    public float WaveHeight;
    public float WaveScale;
    public float CausticsIntensity;
    public bool OverrideWindDirection;
    public float WindDirectionX, WindDirectionY;

    public static WaterParams Default => new()
    {
        WaterColorR = 0.05f, WaterColorG = 0.2f, WaterColorB = 0.3f, WaveHeight = 1f, WaveScale = 1f, CausticsIntensity = 1f,
    };
}

public record struct MaterialParameter
{
    public ulong materialType;
    public float diffuseColorR, diffuseColorG, diffuseColorB;
    public float tintColorR, tintColorG, tintColorB;
    public float emissiveColorR, emissiveColorG, emissiveColorB;
    public float emissiveStrength;
    public float imageFade;
    public float opacity;
    public float refraction;
    public bool isSolidGlass;
    public float specular;
    public float metallic;
    public float roughness;
    public float bumpAmount;
    public BumpMapKind bumpMapKind;
    public bool doubleSided;
    public bool isWhiteModeMaterial;
    public WaterParams waterParams;
    public GrassParams grassParams;

    public static MaterialParameter Default => new()
    {
        diffuseColorR = 0.8f, diffuseColorG = 0.8f, diffuseColorB = 0.8f,
        tintColorR = 1f, tintColorG = 1f, tintColorB = 1f,
        opacity = 1f, refraction = 1.5f, specular = 0.5f, roughness = 0.5f, bumpAmount = 1f,
        waterParams = WaterParams.Default,
    };
}

public record struct TextureSlotParams
{
    public enum SlotSource { DIFFUSE, ROUGHNESS, REFLECTION, OPACITY, BUMP, NORMAL }
    public enum WcsType { UNSPECIFIED, ABSOLUTE, RELATIVE }

    public string File;
    public float Brightness;
    public SlotSource Source;
    public bool IsInverted;
    public mat3 Transformation;
    public WcsType wcsType;

    public readonly bool IsDefined => !string.IsNullOrEmpty(File);

    public static TextureSlotParams Default => new() { File = null, Brightness = 1f, Transformation = mat3.Identity };
}

public record struct TextureParams
{
    public TextureSlotParams DiffuseTexture;
    public TextureSlotParams BumpTexture;
    public TextureSlotParams RoughnessTexture;
    public TextureSlotParams MetallicTexture;
    public TextureSlotParams SpecularTexture;
    public TextureSlotParams MaskTexture;
    public TextureSlotParams EmissiveTexture;

    /// <summary>All slots empty. A field, so that it can be passed by ref to the world API.</summary>
    public static TextureParams Default = new()
    {
        DiffuseTexture = TextureSlotParams.Default, BumpTexture = TextureSlotParams.Default,
        RoughnessTexture = TextureSlotParams.Default, MetallicTexture = TextureSlotParams.Default,
        SpecularTexture = TextureSlotParams.Default, MaskTexture = TextureSlotParams.Default,
        EmissiveTexture = TextureSlotParams.Default,
    };
}

public struct ModelInstanceParams
{
    public float[] Transformation;

    public static ModelInstanceParams FromMatrix(mat4 matrix) => new() { Transformation = matrix.Values1D };

    public readonly mat4 ToMatrix() => Transformation is { Length: 16 } t ? new mat4(t) : mat4.Identity;
}

public struct PlaceholderTransformation
{
    public float[] Translation;
    public float[] RotationScale;

    public readonly dmat4 ToMatrix()
    {
        var m = dmat4.Identity;
        if (RotationScale is { Length: 9 } rs)
        {
            m.m00 = rs[0]; m.m01 = rs[1]; m.m02 = rs[2];
            m.m10 = rs[3]; m.m11 = rs[4]; m.m12 = rs[5];
            m.m20 = rs[6]; m.m21 = rs[7]; m.m22 = rs[8];
        }
        if (Translation is { Length: 3 } t)
        {
            m.m30 = t[0]; m.m31 = t[1]; m.m32 = t[2];
        }
        return m;
    }
}

public struct PlaceholderInstanceParams
{
    public PlaceholderTransformation Transformation;
    public float DiffuseR, DiffuseG, DiffuseB, DiffuseA;
    public float AmbientR, AmbientG, AmbientB, AmbientA;

    public static PlaceholderInstanceParams CreateDefault() => new()
    {
        Transformation = new PlaceholderTransformation { Translation = [0, 0, 0], RotationScale = [1, 0, 0, 0, 1, 0, 0, 0, 1] },
        DiffuseR = 1, DiffuseG = 1, DiffuseB = 1, DiffuseA = 1, AmbientR = 1, AmbientG = 1, AmbientB = 1, AmbientA = 1,
    };
}

public enum BillboardConfiguration { None, FaceCamera, FaceCameraUpright }

public enum BillboardType { BillboardTypeNone = 0, None = BillboardTypeNone, BillboardTypeAll = 1, Unified = BillboardTypeAll }

public struct SoundSourceParams
{
    public int id;
    public float x, y, z;
    public uint maxVol;
    public float minDist;
    public float maxDist;
    public string file;

    public void SetToDefault()
    {
        this = default;
        maxVol = 100;
        minDist = 1;
        maxDist = 10;
    }
}

public readonly record struct ModelEntityId(uint ModelId, uint InstanceId)
{
    public ModelEntityId(int modelId, uint instanceId) : this((uint)modelId, instanceId) { }
}

public enum ScreenAreaSelectionEvent { Started, Updated, Finished, Cancelled }

public enum PlaceholderEditKind { None, Translation, Rotation, Scaling, Scale = Scaling }

public enum PlaceholderModelType { Normal, Immutable }

public enum StandaloneMode { Exe, Web }

public enum VideoCheckResult { Success, UnsupportedFormat, FileNotFound }

public class RpcApiMapping
{
    public string Name { get; set; }
    public string Category { get; set; }
}

public class Annotation
{
    public Annotation(int id, vec3 position, vec3 color)
    {
        Id = id;
        Position = position;
        Color = color;
    }

    public int Id { get; }
    public vec3 Position { get; }
    public vec3 Color { get; }
}

public class AnnotationSelectionEventArgs : EventArgs
{
    public AnnotationSelectionEventArgs(int annotationId, SelectionStatusChange statusChange)
    {
        AnnotationId = annotationId;
        StatusChange = statusChange;
    }

    public int AnnotationId { get; }
    public SelectionStatusChange StatusChange { get; }
}

public class RendererErrorEventArgs : EventArgs
{
    public RendererErrorEventArgs(string errorState, bool shouldCloseRenderer)
    {
        ErrorState = errorState;
        ShouldCloseRenderer = shouldCloseRenderer;
    }

    public string ErrorState { get; }
    public bool ShouldCloseRenderer { get; }
}

public readonly record struct AssetDistributionItem(uint ModelId, PlaceholderTransformation Transformation);

public class AssetDistributionResult
{
    public AssetDistributionResult(EltadorResult eltadorResult, IReadOnlyList<AssetDistributionItem>? items, string? message)
    {
        EltadorResult = eltadorResult;
        Items = items ?? [];
        Message = message;
    }

    public EltadorResult EltadorResult { get; }
    public IReadOnlyList<AssetDistributionItem> Items { get; }
    public string? Message { get; }
}

public readonly record struct BoundingBox(vec3 Min, vec3 Max);

public readonly record struct EntityGroupBoundingBoxResult(EltadorResult Result, BoundingBox BoundingBox);

public struct ViewSectionPlanes
{
    public vec4[] Planes;
}

public struct VideoPathParams
{
    public float totalDurationSeconds;
    public bool shakyCam;
    public bool easingInOut;
}

/// <summary>One keyframe of the video path. Overrides are set with the Has* flags; Effective* values are what the path uses
/// (-1 where nothing applies).</summary>
public struct Keyframe
{
    public vec3 position;
    public quat orientation;
    public bool hasTimestamp;
    public float timestampSeconds;
    public float effectiveTimestampSeconds;
    public bool hasTimeOfDay;
    public float timeOfDayHours;
    public float effectiveTimeOfDayHours;
    public bool hasFieldOfView;
    public float fieldOfView;
    public float effectiveFieldOfView;
    public bool hasFocalDistance;
    public float focalDistance;
    public float effectiveFocalDistance;
}

/// <summary>Host memory the renderer writes a capture into: RGBA pixels, rows bottom to top.</summary>
public sealed class LayeredHostMemory : IDisposable
{
    private byte[]? _rgba;

    public LayeredHostMemory(int width, int height, bool withDepth)
    {
        imageSize = new ivec2(width, height);
        WithDepth = withDepth;
        _rgba = new byte[width * height * 4];
    }

    public ivec2 imageSize { get; }
    public bool WithDepth { get; }
    public Memory<byte> sceneRGBA => _rgba ?? throw new ObjectDisposedException(nameof(LayeredHostMemory));
    public void Dispose() => _rgba = null;
}

/// <summary>Builds renderer console commands.</summary>
public static class RendererSettingsCommandHelper
{
    public static string ParseAsCommand(string variable, string value) => $"{variable} {value}";
}

/// <summary>A renderer API was needed while the renderer is not running.</summary>
public class EltadorNotStartedException : Exception
{
    public EltadorNotStartedException() : base("The Eltador renderer is not started.") { }
}

public class EltadorRendererException : Exception
{
    public EltadorRendererException(EltadorResult result, string message) : base($"{message} ({result})") => Result = result;
    public EltadorResult Result { get; }
}

/// <summary>Model data with the physics shape, LODs and vegetation animation of an asset.</summary>
public class ExtendedModelData : DataModel.ModelData
{
    public PhysModelType PhysModelType { get; set; } = PhysModelType.BoundingBox;
    public List<int> PhysModelIndices { get; set; } = [];
    public List<vec3> PhysModelVertices { get; set; } = [];
    public List<vec4> AnimationVegetationColor { get; set; }
}

