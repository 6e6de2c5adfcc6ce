/*
 * Selects which Cosmos client context CreateContext builds.
 */
namespace Eltador.ViewModels.Cosmos;

public enum CosmosClientType
{
    AssetLibrary,
    RendererAssetLibrary,
    AIMaterialGenerator
}
