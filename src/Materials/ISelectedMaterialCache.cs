/*
 * Remembers a selected material per CAD document; it is stored from an entry and read back as that
 * entry's id.
 */
using Eltador.Cad.Documents;
using Eltador.ViewModels.Materials.Listing;

namespace Eltador.ViewModels.Materials;

public interface ISelectedMaterialCache
{
    MaterialEntryId GetSelectedMaterial(ICadDocument document);
    void SetSelectedMaterial(ICadDocument document, MaterialEntry material);
}
