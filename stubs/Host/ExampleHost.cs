// Stand-in for the renderer's host program: how it builds the library's container (used by example/ and tests/ alike).
using Autofac;
using Eltador.ViewModels;

namespace Eltador.Host;

public static class ExampleHost
{
    /// <summary>
    /// The library's scan first, then its module (in the other order the scan would override the
    /// module's single instances), then the host's stand-ins with their folders under <paramref name="rootFolder"/>.
    /// </summary>
    public static IContainer CreateContainer(string rootFolder)
    {
        var builder = new ContainerBuilder();
        builder.RegisterViewModelTypes();
        builder.RegisterModule<ViewModelsModule>();
        builder.RegisterModule(new HostModule(rootFolder));
        return builder.Build();
    }
}
