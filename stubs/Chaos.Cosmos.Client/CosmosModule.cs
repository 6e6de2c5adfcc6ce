// Replacement for the maker's library Chaos.Cosmos.Client: its Autofac module, registering the local content service replacement.
using Autofac;

namespace Chaos.Cosmos.Client;

/// <summary>Registers <see cref="LocalCosmosClient"/> as <see cref="ICosmosClient"/>; its folders come from a registered <see cref="CosmosClientOptions"/>, else from the environment.</summary>
public class CosmosModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.Register(c => new LocalCosmosClient(c.ResolveOptional<CosmosClientOptions>() ?? CosmosClientOptions.FromEnvironment()))
            .AsSelf()
            .As<ICosmosClient>()
            .SingleInstance();
    }
}
