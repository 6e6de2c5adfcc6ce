/*
 * Result of one import, passed to awaited handlers: the resulting CAD material and whether it was
 * added or replaced.
 */
using Eltador.Cad.Materials;

namespace Eltador.ViewModels.Materials.Listing
{
    public class MaterialImportedEventArgs : AsyncEventArgs
    {
        public ICadMaterial? Material { get; set; }

        public Eltador.Cad.Materials.MaterialImportResult ImportResult { get; set; }
    }
}
