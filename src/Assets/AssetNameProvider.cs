/*
 * Resolves display names for asset references, grouped by source. Cloud assets come from one batch
 * call to the Cosmos data provider, and other sources are loaded one definition at a time through
 * that source's loader.
 */
namespace Eltador.ViewModels.Assets;

using Eltador.Cad.Assets;
using Eltador.ViewModels.Assets.Cosmos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

public sealed class AssetNameProvider : IAssetNameProvider
{
    private readonly IAssetComponentResolver _assetComponentResolver;
    private readonly ICosmosAssetDataProvider _cosmosAssetDataProvider;
    private readonly ILogger _logger;


    public AssetNameProvider(IAssetComponentResolver assetComponentResolver, ICosmosAssetDataProvider cosmosAssetDataProvider, ILogger logger)
    {
        this._assetComponentResolver = assetComponentResolver;
        this._cosmosAssetDataProvider = cosmosAssetDataProvider;
        this._logger = logger;
    }

    public async Task<Dictionary<AssetReference, string?>> TryGetNamesAsync(IEnumerable<AssetReference> assets, CancellationToken cancellationToken)
    {
        Dictionary<AssetReference, string?> names = new();

        foreach (var group in assets.GroupBy(x => x.AssetSource))
        {
            try
            {
                if (group.Key == AssetSourceType.Cloud)
                {
                    var cachedDefinitions = (await _cosmosAssetDataProvider.GetAssetDefinitionsAsync(group.Select(i => i.Id), cancellationToken)).ToDictionary(d => d.Id);

                    foreach (var item in group)
                    {
                        // The indexer throws when the batch lacks an id, and that aborts the rest
                        // of this group.
                        names[item] = cachedDefinitions[item.Id].Name;
                    }
                }
                else
                {
                    IAssetDefinitionLoader loader = _assetComponentResolver.ResolveAssetDefinitionLoader(group.Key);

                    foreach (var item in group)
                    {
                        var definition = await loader.GetDefinitionAsync(item.Id, -1, cancellationToken).ConfigureAwait(false);

                        names[item] = definition.Name;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogException(e);
            }
        }

        return names;
    }
}
