// Replacement for the maker's library Eltador.FileFormats.ExchangeableMaterials: the exchangeable material and its package file format.
using System.Collections.Generic;

namespace Eltador.FileFormats.ExchangeableMaterials
{
    /// <summary>The material kinds an exchangeable material can have. Liquid is water, Light is self-illuminated.</summary>
    public enum ExchangeableMaterialType
    {
        Standard = 0,
        Glass = 1,
        Metal = 2,
        Liquid = 3,
        Water = Liquid,
        Light = 4,
        SelfIlluminated = Light,
        Fog = 5,
        Grass = 6,
        Carpet = 7,
        Foliage = 8,
        Clearcoat = 9,
    }

    /// <summary>How the bump texture is read. Deboss is an emboss with inverted height.</summary>
    public enum ExchangeableBumpMapKind
    {
        None = 0,
        Emboss = 1,
        Deboss = 2,
        Normal = 3,
        Displacement = 4,
    }

    /// <summary>Which slot of the source material a texture came from.</summary>
    public enum ExchangeableTextureSlot
    {
        Diffuse = 0,
        Roughness = 1,
        Reflection = 2,
        Opacity = 3,
        Bump = 4,
        Normal = 5,
    }

    /// <summary>The coordinate system of a texture's transformation.</summary>
    public enum ExchangeableCoordinateSystem
    {
        Unspecified = 0,
        Absolute = 1,
        Relative = 2,
    }

    public class ExchangeableMaterialTexture
    {
        /// <summary>The texture file: a path on disk, or inside a package the name of the packed texture.</summary>
        public string File { get; set; } = string.Empty;

        /// <summary>3x3 matrix, row by row (index = row * 3 + column); null when the CAD side places the texture.</summary>
        public float[]? Transformation { get; set; }

        public float Brightness { get; set; } = 1f;

        public bool IsInverted { get; set; }

        public ExchangeableTextureSlot Slot { get; set; }

        public ExchangeableCoordinateSystem CoordinateSystem { get; set; }

        public ExchangeableMaterialTexture Clone() => new()
        {
            File = File,
            Transformation = (float[]?)Transformation?.Clone(),
            Brightness = Brightness,
            IsInverted = IsInverted,
            Slot = Slot,
            CoordinateSystem = CoordinateSystem,
        };
    }

    /// <summary>A material in the exchangeable format: renderer-independent values, colours as RGB 0..1.</summary>
    public class ExchangeableMaterial
    {
        public string Name { get; set; } = string.Empty;

        public ExchangeableMaterialType Type { get; set; }

        public float[] DiffuseColor { get; set; } = { 1f, 1f, 1f };

        public ExchangeableMaterialTexture? DiffuseTexture { get; set; }

        public float ImageFade { get; set; } = 1f;

        public float Opacity { get; set; } = 1f;

        public ExchangeableMaterialTexture? MaskTexture { get; set; }

        public float[] TintColor { get; set; } = { 1f, 1f, 1f };

        public float[] EmissiveColor { get; set; } = { 1f, 1f, 1f };

        public float EmissiveStrength { get; set; }

        public float BumpAmount { get; set; } = 1f;

        public ExchangeableBumpMapKind BumpMapType { get; set; }

        public ExchangeableMaterialTexture? BumpTexture { get; set; }

        public float Roughness { get; set; } = 0.5f;

        public ExchangeableMaterialTexture? RoughnessTexture { get; set; }

        public float Metallic { get; set; }

        public float Specular { get; set; } = 0.5f;

        public float Refraction { get; set; } = 1.5f;

        public bool DoubleSided { get; set; }

        public bool IsSolidGlass { get; set; }

        /// <summary>Water only.</summary>
        public float[]? WaterColor { get; set; }

        public float CausticsIntensity { get; set; }

        public float WaveHeight { get; set; }

        public float WaveScale { get; set; }

        public bool OverrideWindDirection { get; set; }

        public float WindDirectionX { get; set; }

        public float WindDirectionY { get; set; }

        /// <summary>Grass and carpet only.</summary>
        public float StrawHeight { get; set; }

        public float StrawHeightVariation { get; set; }

        /// <summary>The textures of the material that are set (diffuse, mask, bump, roughness).</summary>
        public IEnumerable<ExchangeableMaterialTexture> GetTextures()
        {
            foreach (var texture in new[] { DiffuseTexture, MaskTexture, BumpTexture, RoughnessTexture })
            {
                if (texture is not null && !string.IsNullOrEmpty(texture.File))
                {
                    yield return texture;
                }
            }
        }

        public ExchangeableMaterial Clone()
        {
            var clone = (ExchangeableMaterial)MemberwiseClone();
            clone.DiffuseColor = (float[])DiffuseColor.Clone();
            clone.TintColor = (float[])TintColor.Clone();
            clone.EmissiveColor = (float[])EmissiveColor.Clone();
            clone.WaterColor = (float[]?)WaterColor?.Clone();
            clone.DiffuseTexture = DiffuseTexture?.Clone();
            clone.MaskTexture = MaskTexture?.Clone();
            clone.BumpTexture = BumpTexture?.Clone();
            clone.RoughnessTexture = RoughnessTexture?.Clone();
            return clone;
        }
    }

    /// <summary>An unpacked package: the material (texture files named by package entry) and the texture contents by name.</summary>
    public class ExchangeableMaterialPackage
    {
        public ExchangeableMaterialPackage(ExchangeableMaterial material, Dictionary<string, byte[]> textures)
        {
            Material = material;
            Textures = textures;
        }

        public ExchangeableMaterial Material { get; }

        public Dictionary<string, byte[]> Textures { get; }
    }
}
