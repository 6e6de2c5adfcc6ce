/*
 * Builds preview metadata for a set of asset references, keyed by the reference itself. References
 * are grouped by source. Local-library assets are loaded one at a time through a loader resolved
 * for that source. Every other source is fetched in one batch from the Cosmos asset data provider.
 * Any exception stops the work and is logged, and the entries gathered so far are returned, so
 * callers get a partial or empty dictionary rather than an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Autofac;
using Eltador.Cad.Assets;
using Eltador.ViewModels.Assets;
using Eltador.ViewModels.Assets.Cosmos;

namespace Eltador.ViewModels.Revit
{
    public class AssetPreviewProvider
    {
        private readonly IAssetComponentResolver _assetComponentResolver;
        private readonly ICosmosAssetDataProvider _cosmosAssetDataProvider;
        private readonly ILogger _logger;

        public AssetPreviewProvider(IAssetComponentResolver assetComponentResolver, ICosmosAssetDataProvider cosmosAssetDataProvider, ILogger logger)
        {
            _assetComponentResolver = assetComponentResolver;
            _cosmosAssetDataProvider = cosmosAssetDataProvider;
            _logger = logger;
        }

        public async Task<Dictionary<AssetReference, AssetPreviewMetadata>> TryGetPreviewAsync(IEnumerable<AssetReference> assetReferences, System.Threading.CancellationToken cancellationToken = default)
        {
            var assetPreviews = new Dictionary<AssetReference, AssetPreviewMetadata>();
            var assetGroups = assetReferences.GroupBy(assetReference => assetReference.AssetSource);

            try
            {
                foreach (var assetGroup in assetGroups)
                {
                    // Only LocalLibrary goes through a resolved loader; every other source value
                    // takes the batch branch.
                    if (assetGroup.Key == AssetSourceType.LocalLibrary)
                    {
                        var loader = _assetComponentResolver.ResolveAssetDefinitionLoader(assetGroup.Key);
                        foreach (var assetReference in assetGroup)
                        {
                            // One awaited request per reference, in the group's order.
                            var definition = await loader.GetDefinitionAsync(assetReference.Id, -1, cancellationToken);
                            var data = new AssetPreviewMetadata
                            {
                                Id = definition.Id,
                                Name = definition.Name,
                                Description = definition.Description,
                                Thumbnail = definition.PreviewImage,
                            };
                            // Add throws on a reference already present, which ends the whole loop
                            // through the catch below.
                            assetPreviews.Add(assetReference, data);
                        }
                    }
                    else
                    {
                        var assetIds = assetGroup.Select(assetReference => assetReference.Id);
                        // One request for the whole group; ToDictionary throws if the provider
                        // returns the same id twice.
                        var definitions = (await _cosmosAssetDataProvider.GetAssetDefinitionsAsync(assetIds, cancellationToken)).ToDictionary(d => d.Id);

                        foreach (var assetReference in assetGroup)
                        {
                            // Throws KeyNotFoundException when the provider returned no definition
                            // for this id, ending the loop through the catch. Repeated references
                            // simply overwrite here. Id comes from the reference, not from the
                            // definition as in the local branch.
                            var definition = definitions[assetReference.Id];
                            assetPreviews[assetReference] = new AssetPreviewMetadata
                            {
                                Description = definition.Description,
                                Id = assetReference.Id,
                                Name = definition.Name,
                                Thumbnail = definition.PreviewImage,
                            };
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Cancellation lands here as well, so a cancelled call returns what was gathered
                // instead of throwing.
                _logger.LogException(e);
            }

            return assetPreviews;
        }
    }
}
