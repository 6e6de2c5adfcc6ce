namespace Eltador.ViewModels.Materials.Textures;

/// <summary>
/// This enum serves to map a texture slot to it's respective advanced options flag <see cref="GenericTextureSettings.AdvancedOptions"/>
/// </summary>
public enum TextureSlotType
{
    /// <summary>
    /// Order of slots matches the advanced options flags.
    /// </summary>
    Albedo,
    Mask,
    Bump,
    Roughness,
}
