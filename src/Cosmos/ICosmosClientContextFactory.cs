/*
 * Builds a CosmosClientContext for the requested client type.
 */
using Chaos.Cosmos.Client;

namespace Eltador.ViewModels.Cosmos;

public interface ICosmosClientContextFactory
{
    CosmosClientContext CreateContext(CosmosClientType clientType);
}
