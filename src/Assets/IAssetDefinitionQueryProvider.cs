/*
 * Runs asset-definition queries, either unfiltered through QueryAllAsync or filtered through an
 * AssetQuery.
 */
using System.Threading.Tasks;

namespace Eltador.ViewModels.Assets;

public interface IAssetDefinitionQueryProvider
{
    public Task<AssetQueryResult> QueryAllAsync();

    public Task<AssetQueryResult> QueryAsync(AssetQuery query);
}
