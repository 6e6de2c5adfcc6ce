// Replacement for the maker's library Eltador.Materials: a material in the renderer's parameter form.
using Eltador.Cad.Materials;
using Eltador.RendererApi;

namespace Eltador.Materials
{
    /// <summary>
    /// A material already converted to the renderer's parameters; it passes through the CAD material
    /// conversion unchanged.
    /// </summary>
    public class ExportedMaterial : Material
    {
        public ExportedMaterial(string name, MaterialParameter material, TextureParams texture, double? upgradedBumpToDisplacementHeight = null)
        {
            Name = name;
            Material = material;
            Texture = texture;
            UpgradedBumpToDisplacementHeight = upgradedBumpToDisplacementHeight;
        }

        public MaterialParameter Material { get; set; }

        public TextureParams Texture { get; set; }

        /// <summary>Set when a grayscale bump map is rendered as displacement of this height.</summary>
        public double? UpgradedBumpToDisplacementHeight { get; set; }

        public override MaterialType PreviewType => EltadorMaterialTypeConverter.ConvertFromRenderingApiMaterial(Material) switch
        {
            EltadorMaterialType.Grass => MaterialType.Grass,
            EltadorMaterialType.Carpet => MaterialType.Carpet,
            EltadorMaterialType.Water => MaterialType.Water,
            EltadorMaterialType.Foliage => MaterialType.Foliage,
            EltadorMaterialType.Clearcoat => MaterialType.ClearCoat,
            EltadorMaterialType.SelfIlluminated => MaterialType.Emissive,
            EltadorMaterialType.Glass => MaterialType.Glass,
            _ => MaterialType.Standard,
        };

        public override ColorSource? GetAlbedoColor() => (ColorSource)new GlmSharp.dvec3(Material.diffuseColorR, Material.diffuseColorG, Material.diffuseColorB);

        /// <summary>A copy that can be edited without changing this material (parameters are values).</summary>
        public ExportedMaterial Clone() => new(Name, Material, Texture, UpgradedBumpToDisplacementHeight);
    }

    /// <summary>The renderer's material kinds as the material library distinguishes them.</summary>
    public enum EltadorMaterialType
    {
        Default = 0,
        Grass = 1,
        Water = 2,
        Foliage = 3,
        Clearcoat = 4,
        Glass = 5,
        Carpet = 6,
        SelfIlluminated = 7,
    }

    public static class EltadorMaterialTypeConverter
    {
        /// <summary>The renderer's material type values.</summary>
        public const ulong RenderingApiDefault = 0;
        public const ulong RenderingApiGrass = 1;
        public const ulong RenderingApiWater = 2;
        public const ulong RenderingApiFoliage = 3;
        public const ulong RenderingApiClearcoat = 4;
        public const ulong RenderingApiGlass = 5;

        /// <summary>
        /// Grass and carpet share the renderer type and differ by straw height; a default material that
        /// emits light is self-illuminated.
        /// </summary>
        public static EltadorMaterialType ConvertFromRenderingApiMaterial(MaterialParameter material) => material.materialType switch
        {
            RenderingApiGrass => MaterialThresholds.IsCarpetHeight(material.grassParams.Height) ? EltadorMaterialType.Carpet : EltadorMaterialType.Grass,
            RenderingApiWater => EltadorMaterialType.Water,
            RenderingApiFoliage => EltadorMaterialType.Foliage,
            RenderingApiClearcoat => EltadorMaterialType.Clearcoat,
            RenderingApiGlass => EltadorMaterialType.Glass,
            _ => material.emissiveStrength > 0 ? EltadorMaterialType.SelfIlluminated : EltadorMaterialType.Default,
        };

        public static ulong ConvertToRenderingApiMaterialType(EltadorMaterialType type) => type switch
        {
            EltadorMaterialType.Grass or EltadorMaterialType.Carpet => RenderingApiGrass,
            EltadorMaterialType.Water => RenderingApiWater,
            EltadorMaterialType.Foliage => RenderingApiFoliage,
            EltadorMaterialType.Clearcoat => RenderingApiClearcoat,
            EltadorMaterialType.Glass => RenderingApiGlass,
            _ => RenderingApiDefault,
        };
    }

    /// <summary>Limits at which a parameter value changes the kind of material setting it stands for.</summary>
    public static class MaterialThresholds
    {
        /// <summary>From this opacity on, a mask texture cuts out instead of blending.</summary>
        public const float TransparencyMaskOpacity = 0.999f;

        /// <summary>Below this image fade the diffuse colour is blended into the texture.</summary>
        public const float ColoredAlbedoImageFade = 0.999f;

        /// <summary>Straw up to this height (metres) is carpet, higher straw is grass.</summary>
        public const float CarpetMaxStrawHeight = 0.05f;

        public static bool IsTransparancyMask(float opacity) => opacity >= TransparencyMaskOpacity;

        public static bool IsColoredAlbedoTexture(float imageFade) => imageFade < ColoredAlbedoImageFade;

        public static bool IsCarpetHeight(float strawHeight) => strawHeight <= CarpetMaxStrawHeight;
    }
}
