/*
 * Wraps one family for display, copying its name at construction; LinkedAssetName is filled in
 * afterwards by the aggregator.
 */
using Eltador.Cad.Assets;

namespace Eltador.ViewModels.Revit
{
    public class LinkFamilyToAssetItemViewModel
    {
        public Family Family { get; }

        public string Name { get; }

        public string LinkedAssetName { get; set; }

        public LinkFamilyToAssetItemViewModel(Family family)
        {
            Family = family;
            Name = family.Name;
        }
    }
}
