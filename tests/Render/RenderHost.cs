using Autofac;
using Eltador.Cad;
using Eltador.Cad.Documents;
using Eltador.Host;
using Eltador.ViewModels.Renderer;

namespace Eltador.ViewModels.Tests.Render;

/// <summary>The example host's container over a fresh root folder; one per test.</summary>
public sealed class RenderHost : IDisposable
{
    /// <param name="hostCad">The CAD program the host runs in; null: the example's default (built by <see cref="ExampleHost"/>).</param>
    public RenderHost(HostCad? hostCad = null)
    {
        Root = Path.Combine(Path.GetTempPath(), "eltador-render-" + Guid.NewGuid().ToString("N"));
        if (hostCad is not { } cad)
        {
            Container = ExampleHost.CreateContainer(Root);
            return;
        }

        // As ExampleHost builds it, in another CAD program.
        var builder = new ContainerBuilder();
        builder.RegisterViewModelTypes();
        builder.RegisterModule<ViewModelsModule>();
        builder.RegisterModule(new HostModule(Root) { CadHost = cad });
        Container = builder.Build();
    }

    public string Root { get; }
    public IContainer Container { get; }

    public T Resolve<T>() where T : notnull => Container.Resolve<T>();

    public CadDocuments Documents => Resolve<CadDocuments>();

    /// <summary>Opens a document under the root's Documents folder and makes it the active one, as the CAD user does.</summary>
    public async Task<ICadDocument> OpenAsync(string fileName = "House.dwg")
    {
        var document = await Documents.OpenAsync(Path.Combine(Root, "Documents", fileName));
        await Documents.ActivateAsync(document);
        return document;
    }

    /// <summary>Opens a document and starts the live rendering session on it, as the host does when the user starts the renderer.</summary>
    public async Task<RendererWindowViewModel> StartSessionAsync(CancellationToken cancellationToken = default)
    {
        var eltador = Resolve<Eltador.RendererApi.EltadorInstance>();
        if (!eltador.IsRunning)
            eltador.Start();
        var window = Resolve<RendererWindowViewModel>();
        await window.StartCadRenderingSessionAsync(Task.CompletedTask, cancellationToken);
        return window;
    }

    /// <summary>Waits (at most 5 s) until the condition holds.</summary>
    public static Task WaitUntilAsync(Func<bool> condition, string what) => Shared.TestHost.WaitUntilAsync(condition, what);

    public void Dispose()
    {
        Container.Dispose();
        try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
