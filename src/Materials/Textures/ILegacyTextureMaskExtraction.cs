/*
 * Extracts a mask from an exported material; nothing is returned.
 */
using Eltador.Materials;

namespace Eltador.ViewModels.Materials.Textures;

public interface ILegacyTextureMaskExtraction
{
    void ExtractMask(ExportedMaterial exportedMaterial);
}
