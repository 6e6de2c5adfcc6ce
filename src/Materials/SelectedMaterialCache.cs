/*
 * Keeps one selected material identifier per CAD document, keyed by the document object. Setting
 * again overwrites the earlier entry, and a lookup for a null or unknown document returns null.
 */
using Eltador.Cad.Documents;
using Eltador.ViewModels.Materials.Listing;

namespace Eltador.ViewModels.Materials;

public class SelectedMaterialCache : ISelectedMaterialCache
{
    private readonly Dictionary<ICadDocument, MaterialEntryId> _selectedMaterialCache = [];

    public void SetSelectedMaterial(ICadDocument? document, MaterialEntry? material)
    {
        // A null document or material is ignored, and any earlier entry for that document stays in
        // place.
        if (document is null || material is null)
            return;

        _selectedMaterialCache[document] = material.Id;
    }

    public MaterialEntryId GetSelectedMaterial(ICadDocument? document)
        => document is not null && _selectedMaterialCache.TryGetValue(document, out var id) ? id : null;
}
