/*
 * Collects the families of every open CAD document with their linked assets and hands them to the
 * aggregator, which builds the grouped items exposed as Groups. Linking writes through the CAD
 * assets service and then reloads everything, so Groups shows the new link.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Eltador.Cad.Assets;
using Eltador.Cad.Documents;

namespace Eltador.ViewModels.Revit
{
    /// <summary>
    /// Lists the families of the open documents, grouped by document, with the asset each is linked to, and links a family to an asset.
    /// </summary>
    public class LinkFamilyToAssetViewModel : ObservableObject
    {
        private readonly ICadDocuments _cadDocuments;
        private readonly ICadAssets _cadAssets;
        private readonly LinkFamilyToAssetAggregator _aggregator;
        /// <summary>
        /// Starts empty so bindings have a list before the first load finishes.
        /// </summary>
        private IReadOnlyList<LinkFamilyToAssetGroupViewModel> _groups = [];

        public LinkFamilyToAssetViewModel(ICadDocuments cadDocuments, ICadAssets cadAssets, LinkFamilyToAssetAggregator aggregator)
        {
            _cadDocuments = cadDocuments;
            _cadAssets = cadAssets;
            _aggregator = aggregator;
        }

        public IReadOnlyList<LinkFamilyToAssetGroupViewModel> Groups
        {
            get => _groups;
            // Groups is only ever replaced as a whole list, which raises one change notification.
            private set => SetProperty(ref _groups, value);
        }

        public async Task LoadAsync(CancellationToken cancellationToken = default)
        {
            var families = new List<FamilyWithLinkedAsset>();
            foreach (ICadDocument document in _cadDocuments.GetAllDocuments())
            {
                // Documents are read one at a time, and the token is not passed to this call, so
                // only the aggregator sees cancellation.
                families.AddRange(await _cadAssets.GetFamiliesAsync(document));
            }

            Groups = (await _aggregator.CreateGroupedFamilyItemsAsync(families, cancellationToken)).ToList();
        }

        public async Task LinkAsync(LinkFamilyToAssetItemViewModel item, AssetReference? asset, CancellationToken cancellationToken = default)
        {
            await _cadAssets.LinkFamilyToAssetAsync(item.Family, asset);
            // If this reload fails or is cancelled before Groups is assigned, the old list stays
            // although the link was already written.
            await LoadAsync(cancellationToken);
        }
    }
}
