/*
 * Builds a texture source either from a file, flagged as embedded or not, or from another texture
 * slot.
 */
namespace Eltador.ViewModels.Materials.Textures.TextureSourceProvider;

public interface ITextureSourceProvider
{    
    TextureSource GetSourceFromFile(string sourceFile, bool isEmbedded);
    TextureSource GetSourceFromTextureSlot(TextureSlotBase sourceSlot);
}
