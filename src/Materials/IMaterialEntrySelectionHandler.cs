/*
 * Updates the selected material entry and announces selections through EntrySelected.
 */
using System;
using Eltador.ViewModels.Materials.Listing;

namespace Eltador.ViewModels.Materials;

public interface IMaterialEntrySelectionHandler
{
    void UpdateSelection(MaterialEntryId entryMaterialId);

    event EventHandler<EntrySelectedEventArgs> EntrySelected;
}
