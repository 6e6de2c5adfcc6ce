/*
 * Holds one document and the family item view models listed under it; Name is copied from the
 * document once at construction and does not follow later renames.
 */
using System.Collections.Generic;

using Eltador.Cad.Documents;

namespace Eltador.ViewModels.Revit
{
    public class LinkFamilyToAssetGroupViewModel
    {
        public ICadDocument Document { get; }

        public string Name { get; }

        public ICollection<LinkFamilyToAssetItemViewModel> Items { get; }

        public LinkFamilyToAssetGroupViewModel(ICadDocument document)
        {
            Document = document;
            Name = document.Name;
            Items = new List<LinkFamilyToAssetItemViewModel>();
        }
    }
}
