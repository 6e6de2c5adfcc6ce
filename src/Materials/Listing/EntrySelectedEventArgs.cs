/*
 * Carries the id of the newly selected material entry; the id is null when the selection is
 * cleared.
 */
using System;

namespace Eltador.ViewModels.Materials.Listing
{
    public class EntrySelectedEventArgs : EventArgs
    {
        public MaterialEntryId Id { get; }

        public EntrySelectedEventArgs(MaterialEntryId entry)
        {
            Id = entry;
        }
    }
}
