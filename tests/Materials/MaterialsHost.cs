using Autofac;
using Eltador.Cad.Documents;
using Eltador.Cad.Materials;
using Eltador.Cad.RenderingSync;
using Eltador.Host;
using Eltador.RendererApi;
using Eltador.ViewModels.Renderer;
using Eltador.ViewModels.Tests.Shared;

namespace Eltador.ViewModels.Tests.Materials;

/// <summary>
/// The host's container over a fresh root folder with one open CAD document, and a lifetime scope per
/// document as the host opens a material editor for it (the document registered in the scope).
/// </summary>
public sealed class MaterialsHost : TestHost
{
    public MaterialsHost(string documentName = "House.rvt")
    {
        Documents = Container.Resolve<CadDocuments>();
        Document = Documents.OpenAsync(Path.Combine(RootFolder, "Documents", documentName)).GetAwaiter().GetResult();
        Scope = Container.BeginLifetimeScope(b => b.RegisterInstance<ICadDocument>(Document));
    }

    public ILifetimeScope Scope { get; }

    public CadDocuments Documents { get; }

    public CadDocument Document { get; }

    public InMemoryCadMaterials CadMaterials => (InMemoryCadMaterials)Container.Resolve<ICadMaterials>();

    public string LibraryFolder => Path.Combine(RootFolder, "Servers", "Materials");

    public override T Resolve<T>() => Scope.Resolve<T>();

    /// <summary>Starts the renderer and the live rendering session, as the host does when the user starts the renderer.</summary>
    public async Task<CadRenderingSession> StartRenderingSessionAsync()
    {
        Container.Resolve<EltadorInstance>().Start();
        await Container.Resolve<RendererWindowViewModel>().StartCadRenderingSessionAsync(Task.CompletedTask);
        return (CadRenderingSession)Container.Resolve<CadRenderingSync>().CurrentSession!;
    }

    public string TempFile(string name)
    {
        var folder = Path.Combine(RootFolder, "Work");
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, name);
    }

    public override void Dispose()
    {
        Scope.Dispose();
        base.Dispose();
    }
}
