/*
 * Describes one change to the material list: which id, what happened and, for additions and
 * replacements, the new entry. Removals carry no entry, and a null material yields a null id.
 */
using System;

namespace Eltador.ViewModels.Materials.Listing
{
    public class MaterialEntryChangeEventArgs : EventArgs
    {
        public MaterialEntryId Id { get; }

        public MaterialEntryChangeAction Action { get; }

        public MaterialEntry? Entry { get; }

        public MaterialEntryChangeEventArgs(MaterialEntryId id, MaterialEntryChangeAction action,
            MaterialEntry? entry = null)
        {
            Id = id;
            Action = action;
            Entry = entry;
        }
    }
}
