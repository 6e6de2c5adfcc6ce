/*
 * Relays list selection to listeners: UpdateSelection raises EntrySelected with the given id,
 * which is null when the selection was cleared.
 */
using System;
using Eltador.Cad.Materials;


namespace Eltador.ViewModels.Materials.Listing
{
    public class MaterialEntrySelectionHandler : IMaterialEntrySelectionHandler
    {
        private readonly ICadMaterials _materials;
        private readonly ILogger _logger;

        public MaterialEntrySelectionHandler(ICadMaterials materials, ILogger logger)
        {
            _materials = materials;
            _logger = logger;
        }

        public event EventHandler<EntrySelectedEventArgs>? EntrySelected;

        public void UpdateSelection(MaterialEntryId entryMaterialId)
        {
            EntrySelected?.Invoke(this, new EntrySelectedEventArgs(entryMaterialId));
        }
    }
}
