/*
 * Builds paper-model metadata for a set of asset variants: ids, display name, thumbnail and, for
 * remote assets, a filter category. Remote variants are fetched in two batched calls to the remote
 * asset data provider, one for definitions and one for tag ids. Every other source type goes
 * through the local definition loader, with one awaited load per id. Each definition is wrapped in
 * AssetStaticData, which supplies the localized name and the thumbnail, and the thumbnails are
 * awaited one at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Eltador.Cad.Assets;
using Eltador.ViewModels.Assets;
using Eltador.ViewModels.Assets.Cosmos;
using SkiaSharp;
using Eltador.EltadorSettings.Localization;

namespace Eltador.ViewModels.PaperModel
{
    public class PaperModelMetadataProvider : IPaperModelMetadataProvider
    {
        private readonly IAssetComponentResolver _assetComponentResolver;
        private readonly ICosmosAssetDataProvider _cosmosAssetDataProvider;
        private readonly ILanguagesProvider _languagesProvider;

        public PaperModelMetadataProvider(ICosmosAssetDataProvider cosmosAssetDataProvider, IAssetComponentResolver assetComponentResolver, ILanguagesProvider languagesProvider)
        {
            _cosmosAssetDataProvider = cosmosAssetDataProvider;
            _assetComponentResolver = assetComponentResolver;
            _languagesProvider = languagesProvider;
        }

        public async Task<IEnumerable<PaperModelAssetMetadata>> GetAssetMetadataAsync(AssetSourceType sourceType, IEnumerable<Guid> variantIds, CancellationToken cancellationToken = default)
        {
            // Only Remote takes the remote path; every other AssetSourceType value, not just
            // Local, is handled as local.
            if (sourceType is AssetSourceType.Remote)
            {
                return await GetRemoteAssetMetadataAsync(variantIds, cancellationToken);
            }
            else
            {
                return await GetLocalAssetMetadataAsync(variantIds, cancellationToken);
            }
        }

        private async Task<IEnumerable<PaperModelAssetMetadata>> GetRemoteAssetMetadataAsync(IEnumerable<Guid> variantIds, CancellationToken cancellationToken = default)
        {
            // The results are built from the returned definitions, so their count and order follow
            // assetData rather than variantIds.
            var assetData = await _cosmosAssetDataProvider.GetAssetDefinitionsAsync(variantIds, cancellationToken);
            var tagIds = await _cosmosAssetDataProvider.GetTagIdsAsync(variantIds, cancellationToken);

            var paperModelAssetDataList = new List<PaperModelAssetMetadata>();
            foreach (var asset in assetData)
            {
                var assetStaticData = new AssetStaticData(asset, _languagesProvider);

                // AssetId and VariantId both take asset.Id. CategoryId is the first filter
                // category id, in the order of the constants' Values, that appears among the
                // asset's tags. Example: tags {12, 40} with 40 as a filter id give 40. It is 0
                // when the asset has no tag entry or none of its tags is a filter category.
                var paperModelAsserData = new PaperModelAssetMetadata
                {
                    AssetId = asset.Id,
                    VariantId = asset.Id,
                    // The category is the asset's tag that is one of the paper-model filter categories.
                    CategoryId = tagIds.TryGetValue(asset.Id, out var assetTagIds) ? PaperModelConstants.FilterCategoryIds.Values.FirstOrDefault(assetTagIds.Contains) : 0,
                    VariantName = assetStaticData.GetName(asset.Id),
                    PreviewImage = await assetStaticData.GetThumbnailAsync(asset.Id)
                };

                paperModelAssetDataList.Add(paperModelAsserData);
            }

            return paperModelAssetDataList;
        }

        private async Task<IEnumerable<PaperModelAssetMetadata>> GetLocalAssetMetadataAsync(IEnumerable<Guid> variantIds, CancellationToken cancellationToken = default)
        {
            // The local loader is resolved once and reused for every id.
            var assetDefinitionLoader = _assetComponentResolver.ResolveAssetDefinitionLoader(AssetSourceType.Local);

            var paperModelAssetDataList = new List<PaperModelAssetMetadata>();
            foreach (var id in variantIds)
            {
                // The cancellation token reaches the definition loads but not the thumbnail loads.
                var definition = await assetDefinitionLoader.GetDefinitionAsync(id, cancellationToken: cancellationToken);

                var assetStaticData = new AssetStaticData(definition, _languagesProvider);

                // CategoryId is not set for local assets, so it keeps its default value.
                var paperModelAssetData = new PaperModelAssetMetadata
                {
                    AssetId = id,
                    VariantId = id,
                    VariantName = assetStaticData.GetName(id),
                    PreviewImage = await assetStaticData.GetThumbnailAsync(id)
                };

                paperModelAssetDataList.Add(paperModelAssetData);
            }

            return paperModelAssetDataList;
        }
    }
}
