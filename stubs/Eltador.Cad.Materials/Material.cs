// Replacement for the maker's CAD material model (Eltador.Cad.Materials): materials, their settings, textures and colours.
using System;
using GlmSharp;

namespace Eltador.Cad.Materials
{
    /// <summary>The editor's material kinds. Several spellings used by the callers name the same kind.</summary>
    public enum MaterialType
    {
        Standard = 0,
        Default = Standard,
        Generic = Standard,
        Carpet = 1,
        ClearCoat = 2,
        ClearcoatMetal = ClearCoat,
        Foliage = 3,
        Water = 4,
        Grass = 5,
        Emissive = 6,
        Illuminated = Emissive,
        Glass = 7,
    }

    /// <summary>What <see cref="ICadMaterial.ReadAsync"/> does with texture sources.</summary>
    public enum TextureSourceOption
    {
        /// <summary>Texture sources are returned as stored.</summary>
        None = 0,
        /// <summary>Texture sources are returned as file paths.</summary>
        Path = 1,
        /// <summary>Texture contents are loaded (for display).</summary>
        LoadTextures = 2,
    }

    /// <summary>The unit in which the CAD side measures texture transformations.</summary>
    public enum TextureTransformationUnit
    {
        Metric = 0,
        Factor = 1,
        IMPLICIT_DRAWING_UNIT = 2,
    }

    /// <summary>Which slot of the source material a texture came from.</summary>
    public enum SlotSource
    {
        None = 0,
        Diffuse = 1,
        Albedo = Diffuse,
        Roughness = 2,
        Reflection = 3,
        Opacity = 4,
        TransparencyMap = Opacity,
        Bump = 5,
        Normal = 6,
    }

    /// <summary>The coordinate system a texture transformation is expressed in.</summary>
    public enum WorldCoordinateSystemType
    {
        /// <summary>Relative to the object; an unspecified system is treated as object space.</summary>
        ObjectSpace = 0,
        Relative = ObjectSpace,
        Unspecified = ObjectSpace,
        /// <summary>Absolute world coordinates projected on a plane.</summary>
        WorldPlane = 1,
        Absolute = WorldPlane,
        /// <summary>World coordinates projected on a box.</summary>
        WorldBox = 2,
    }

    /// <summary>The encoding of embedded texture content.</summary>
    public enum BitmapEncoding
    {
        Png = 0,
        Jpeg = 1,
        Bmp = 2,
        Tga = 3,
        Tiff = 4,
        Webp = 5,
    }

    public static class BitmapEncodingExtensions
    {
        public static string ToMimeType(this BitmapEncoding encoding) => encoding switch
        {
            BitmapEncoding.Png => "image/png",
            BitmapEncoding.Jpeg => "image/jpeg",
            BitmapEncoding.Bmp => "image/bmp",
            BitmapEncoding.Tga => "image/x-tga",
            BitmapEncoding.Tiff => "image/tiff",
            BitmapEncoding.Webp => "image/webp",
            _ => "application/octet-stream",
        };
    }

    // ---------------------------------------------------------------- colours

    /// <summary>A colour of a material: an explicit colour or the colour of the CAD object.</summary>
    public abstract class ColorSource
    {
        public static explicit operator ColorSource(dvec3 color) => new ExplicitColor { Color = color };
    }

    /// <summary>An explicit RGB colour, components 0..1.</summary>
    public sealed class ExplicitColor : ColorSource
    {
        public dvec3 Color { get; set; }

        public static explicit operator ExplicitColor(dvec3 color) => new() { Color = color };

        public static explicit operator dvec3(ExplicitColor color) => color.Color;

        public override bool Equals(object? obj) => obj is ExplicitColor other && other.Color.Equals(Color);

        public override int GetHashCode() => Color.GetHashCode();
    }

    /// <summary>The colour the CAD object itself carries.</summary>
    public sealed class PerObjectColor : ColorSource
    {
        public override bool Equals(object? obj) => obj is PerObjectColor;

        public override int GetHashCode() => 17;
    }

    // ---------------------------------------------------------------- texture sources

    public abstract class TextureSource
    {
    }

    public sealed class FilepathTextureSource : TextureSource
    {
        public string Filepath { get; set; } = string.Empty;
    }

    public sealed class FileContentTextureSource : TextureSource
    {
        public string FilenameHint { get; set; } = string.Empty;

        public byte[] Content { get; set; } = Array.Empty<byte>();

        public BitmapEncoding ImageType { get; set; }
    }

    /// <summary>Raw pixels: <see cref="Width"/> x <see cref="Height"/>, 4 bytes per pixel (RGBA, unpremultiplied), rows top to bottom.</summary>
    public sealed class BitmapTextureSource : TextureSource
    {
        public string FilenameHint { get; set; } = string.Empty;

        public int Width { get; set; }

        public int Height { get; set; }

        public byte[] Pixels { get; set; } = Array.Empty<byte>();
    }

    // ---------------------------------------------------------------- transformations

    public abstract class Transformation
    {
        public static implicit operator Transformation(dmat3 transformation) => new ExplicitTransformation { Transformation = transformation };
    }

    /// <summary>The CAD side places the texture itself.</summary>
    public sealed class ImplicitTransformation : Transformation
    {
    }

    /// <summary>A 3x3 texture transformation; row 2 holds the translation.</summary>
    public sealed class ExplicitTransformation : Transformation
    {
        public dmat3 Transformation { get; set; } = dmat3.Identity;

        public WorldCoordinateSystemType WorldCoordinateSystemType { get; set; }
    }

    // ---------------------------------------------------------------- textures

    public abstract class Texture
    {
        /// <summary>Brightness as a fraction (1 = unchanged).</summary>
        public double Brightness { get; set; } = 1.0;

        public SlotSource Slot { get; set; }

        public bool IsInverted { get; set; }

        public Transformation? Transformation { get; set; }
    }

    public sealed class ImageTexture : Texture
    {
        public TextureSource? ImageSource { get; set; }
    }

    public sealed class VideoTexture : Texture
    {
        public FilepathTextureSource VideoSource { get; set; } = new();

        public TextureSource? ThumbnailSource { get; set; }
    }

    // ---------------------------------------------------------------- settings

    public abstract class AlbedoSettings
    {
    }

    public class ColorAlbedoSettings : AlbedoSettings
    {
        public ColorSource? Color { get; set; }
    }

    public class TextureAlbedoSettings : AlbedoSettings
    {
        public ColorSource? TintColor { get; set; }

        public Texture? Texture { get; set; }
    }

    public class ColoredTextureAlbedoSettings : TextureAlbedoSettings
    {
        public ColorSource? Color { get; set; }

        public double ImageFade { get; set; } = 1.0;
    }

    public abstract class HeightSettings
    {
    }

    public class BumpHeightSettings : HeightSettings
    {
        public double Amount { get; set; }

        public ImageTexture? BumpTexture { get; set; }
    }

    public class NormalHeightSettings : HeightSettings
    {
        public double Intensity { get; set; }

        public ImageTexture? NormalTexture { get; set; }
    }

    public class DisplacementHeightSettings : HeightSettings
    {
        public double Amount { get; set; }

        public ImageTexture? DisplacementTexture { get; set; }
    }

    /// <summary>A height texture whose kind is not known; it is detected from the pixels.</summary>
    public class UnspecifiedHeightSettings : HeightSettings
    {
        public double Height { get; set; }

        public ImageTexture? Texture { get; set; }

        /// <summary>Set when a grayscale bump map should be rendered as displacement of this height.</summary>
        public double? UpgradedBumpToDisplacementHeight { get; set; }
    }

    public abstract class RoughnessSettings
    {
    }

    public class PlainRoughnessSettings : RoughnessSettings
    {
        public double Roughness { get; set; }
    }

    public class TextureRoughnessSettings : RoughnessSettings
    {
        public ImageTexture? RoughnessTexture { get; set; }

        public double RoughnessFallback { get; set; }
    }

    public class BasicReflectionSettings
    {
        public RoughnessSettings? Roughness { get; set; }

        public double Specular { get; set; }
    }

    public class FullReflectionSettings : BasicReflectionSettings
    {
        public double Metallic { get; set; }
    }

    public abstract class TransparencySettings
    {
    }

    public class AlphaTransparencySettings : TransparencySettings
    {
        public double Opacity { get; set; } = 1.0;

        public double RefractiveIndex { get; set; } = 1.5;

        public ColorSource? TintColor { get; set; }
    }

    public class FrostedGlassTransparencySettings : AlphaTransparencySettings
    {
    }

    public class TransparencyTextureTransparencySettings : AlphaTransparencySettings
    {
        public ImageTexture? TransparencyTexture { get; set; }
    }

    public class MaskTextureTransparencySettings : TransparencySettings
    {
        public ImageTexture? MaskTexture { get; set; }
    }

    public class IlluminationSettings
    {
        public ExplicitColor Color { get; set; } = new() { Color = new dvec3(1, 1, 1) };

        public double Strength { get; set; }
    }

    public class StrawSettings
    {
        public double Height { get; set; }

        public double HeightVariation { get; set; }
    }

    public class WindSettings
    {
        public double Intensity { get; set; }

        public double DirectionAngle { get; set; }
    }

    // ---------------------------------------------------------------- materials

    /// <summary>A material as the CAD side stores it.</summary>
    public abstract class Material
    {
        public string Name { get; set; } = string.Empty;

        /// <summary>The kind shown in material lists.</summary>
        public abstract MaterialType PreviewType { get; }

        /// <summary>The albedo colour source, or null when the material has none.</summary>
        public virtual ColorSource? GetAlbedoColor() => null;

        /// <summary>The list icon data: kind and main colour.</summary>
        public MaterialPreview CreatePreview() => new(PreviewType, GetAlbedoColor());

        protected static ColorSource? AlbedoColorOf(AlbedoSettings? albedo) => albedo switch
        {
            ColoredTextureAlbedoSettings colored => colored.Color ?? colored.TintColor,
            TextureAlbedoSettings texture => texture.TintColor,
            ColorAlbedoSettings color => color.Color,
            _ => null,
        };
    }

    public sealed class DefaultMaterial : Material
    {
        public AlbedoSettings? Albedo { get; set; }
        public HeightSettings? Height { get; set; }
        public FullReflectionSettings? Reflection { get; set; }
        public TransparencySettings? Transparency { get; set; }
        public override MaterialType PreviewType => MaterialType.Standard;
        public override ColorSource? GetAlbedoColor() => AlbedoColorOf(Albedo);
    }

    public sealed class GrassMaterial : Material
    {
        public AlbedoSettings? Albedo { get; set; }
        public HeightSettings? Height { get; set; }
        public BasicReflectionSettings? Reflection { get; set; }
        public StrawSettings? Straw { get; set; }
        public override MaterialType PreviewType => MaterialType.Grass;
        public override ColorSource? GetAlbedoColor() => AlbedoColorOf(Albedo);
    }

    public sealed class CarpetMaterial : Material
    {
        public AlbedoSettings? Albedo { get; set; }
        public HeightSettings? Height { get; set; }
        public BasicReflectionSettings? Reflection { get; set; }
        public StrawSettings? Straw { get; set; }
        public override MaterialType PreviewType => MaterialType.Carpet;
        public override ColorSource? GetAlbedoColor() => AlbedoColorOf(Albedo);
    }

    public sealed class WaterMaterial : Material
    {
        public ColorSource? WaterColor { get; set; }
        public double? CausticsIntensity { get; set; }
        public double WaveHeight { get; set; }
        public double WaveScale { get; set; }
        public WindSettings? WindSettingsOverrides { get; set; }
        public override MaterialType PreviewType => MaterialType.Water;
        public override ColorSource? GetAlbedoColor() => WaterColor;
    }

    public sealed class FoliageMaterial : Material
    {
        public AlbedoSettings? Albedo { get; set; }
        public HeightSettings? Height { get; set; }
        public BasicReflectionSettings? Reflection { get; set; }
        public MaskTextureTransparencySettings? Transparency { get; set; }
        public override MaterialType PreviewType => MaterialType.Foliage;
        public override ColorSource? GetAlbedoColor() => AlbedoColorOf(Albedo);
    }

    public sealed class ClearcoatMaterial : Material
    {
        public AlbedoSettings? Albedo { get; set; }
        public HeightSettings? Height { get; set; }
        public FullReflectionSettings? Reflection { get; set; }
        public override MaterialType PreviewType => MaterialType.ClearCoat;
        public override ColorSource? GetAlbedoColor() => AlbedoColorOf(Albedo);
    }

    public sealed class SelfIlluminatedMaterial : Material
    {
        public AlbedoSettings? Albedo { get; set; }
        public HeightSettings? Height { get; set; }
        public BasicReflectionSettings? Reflection { get; set; }
        public MaskTextureTransparencySettings? Transparency { get; set; }
        public IlluminationSettings? Illumination { get; set; }
        public override MaterialType PreviewType => MaterialType.Emissive;
        public override ColorSource? GetAlbedoColor() => AlbedoColorOf(Albedo);
    }

    public sealed class GlassMaterial : Material
    {
        public AlbedoSettings? Albedo { get; set; }
        public HeightSettings? Height { get; set; }
        public BasicReflectionSettings? Reflection { get; set; }
        public AlphaTransparencySettings? Transparency { get; set; }
        public override MaterialType PreviewType => MaterialType.Glass;
        public override ColorSource? GetAlbedoColor() => AlbedoColorOf(Albedo);
    }

    /// <summary>What a material list shows of a material.</summary>
    public sealed class MaterialPreview
    {
        public MaterialPreview(MaterialType materialType, ColorSource? color)
        {
            MaterialType = materialType;
            Color = color;
        }

        public MaterialType MaterialType { get; }

        public ColorSource? Color { get; }
    }
}
