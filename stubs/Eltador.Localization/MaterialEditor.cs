// Replacement for the maker's library Eltador.Localization: the English string resources "MaterialEditor".
using System.Resources;

namespace Eltador.Localization;

public static class MaterialEditor
{
    /// <summary>
    /// Lookups here read this class's English properties by name and ignore the culture argument,
    /// so every language yields English; ResourceManager proper searches satellite resources for
    /// the culture.
    /// </summary>
    public static ResourceManager ResourceManager { get; } = new StringResourceManager(typeof(MaterialEditor));

    public static string Title => "Material Editor";
    public static string Albedo_Title => "Albedo";
    public static string AllSupportedTextureFiles_Title => "All supported texture files";
    public static string BaseTexture_Name => "Base texture";
    public static string Bump_Title => "Bump";
    public static string Displacement_Title => "Displacement";
    public static string ImageFiles_Title => "Image files";
    public static string Mask_Title => "Mask";
    public static string MaterialType_Carpet_Name => "Carpet";
    public static string MaterialType_Clearcoat_Name => "Clearcoat";
    public static string MaterialType_Default_Name => "Default";
    public static string MaterialType_Foliage_Name => "Foliage";
    public static string MaterialType_Glass_Name => "Glass";
    public static string MaterialType_Grass_Name => "Grass";
    public static string MaterialType_SelfIlluminated_Name => "Self-illuminated";
    public static string MaterialType_Water_Name => "Water";
    public static string Material_LoadFailed_Body => "The material could not be loaded: {0}";
    public static string NoSelection_HelpText => "Select a material to edit it.";
    public static string NoSelection_Name => "No material selected";
    public static string Normal_Title => "Normal";
    public static string Reflections_Roughness_Name => "Roughness";
    public static string Transmittance_Opacity_Warning => "Transmittance works best with an opacity of {0}% or less.";
    public static string Transparency_Type_Cutout => "Cutout";
    public static string Transparency_Type_Transmittance => "Transmittance";
    public static string VideoTextureFiles_Title => "Video texture files";
    public static string Video_Title => "Video";
}
