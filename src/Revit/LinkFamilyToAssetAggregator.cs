/*
 * Turns families with optional linked assets into item view models, grouped by the document each
 * family belongs to. Asset names are looked up in one batch per call of CreateFamilyItemsAsync, so
 * the grouped method makes one lookup per document, awaited one after another. Families whose
 * linked asset is null, or whose name was not returned, keep a null LinkedAssetName.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Autofac;
using Eltador.Cad.Assets;
using Eltador.Cad.Documents;
using Eltador.ViewModels.Assets;

namespace Eltador.ViewModels.Revit
{
    public class LinkFamilyToAssetAggregator
    {
        private readonly IAssetNameProvider _assetNameProvider;

        public LinkFamilyToAssetAggregator(
            IAssetNameProvider assetNameProvider)
        {
            _assetNameProvider = assetNameProvider;
        }

        public async Task<IEnumerable<LinkFamilyToAssetGroupViewModel>> CreateGroupedFamilyItemsAsync(
            IEnumerable<FamilyWithLinkedAsset> familyItems,
            System.Threading.CancellationToken cancellationToken = default)
        {
            var groupViewModels = new List<LinkFamilyToAssetGroupViewModel>();

            // GroupBy keeps first-occurrence order, so groups follow the order of each document's
            // first family and items keep their input order.
            var familyGroups = familyItems
                .GroupBy(familyItem => familyItem.Family.Document);

            foreach (var familyGroup in familyGroups)
            {
                var groupViewModel = new LinkFamilyToAssetGroupViewModel(familyGroup.Key);
                foreach (var linkFamilyToAssetItemViewModel in await CreateFamilyItemsAsync(familyGroup, cancellationToken))
                {
                    groupViewModel.Items.Add(linkFamilyToAssetItemViewModel);
                }
                groupViewModels.Add(groupViewModel);
            }

            return groupViewModels;
        }

        public async Task<IEnumerable<LinkFamilyToAssetItemViewModel>> CreateFamilyItemsAsync(
            IEnumerable<FamilyWithLinkedAsset> familyItems,
            System.Threading.CancellationToken cancellationToken = default)
        {
            var familyViewModels = new List<LinkFamilyToAssetItemViewModel>();
            // Lazy query: familyItems is enumerated when the name provider reads this and again by
            // the loop below.
            var assetReferences = familyItems
                .Select(familyItem => familyItem.LinkedAsset)
                .Where(linkedAsset => linkedAsset != null);

            var assetNames = await _assetNameProvider.TryGetNamesAsync(assetReferences, cancellationToken);

            foreach (var familyItem in familyItems)
            {
                var itemViewModel = new LinkFamilyToAssetItemViewModel(familyItem.Family);

                // Null links were left out of the lookup, so they skip it here and stay unnamed.
                if (familyItem.LinkedAsset != null && assetNames.TryGetValue(familyItem.LinkedAsset, out var assetName))
                {
                    itemViewModel.LinkedAssetName = assetName;
                }

                familyViewModels.Add(itemViewModel);
            }

            return familyViewModels;
        }
    }
}
