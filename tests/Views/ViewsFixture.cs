using Autofac;
using Eltador.Cad.Documents;
using Eltador.Cad.Views;
using Eltador.Host;
using Eltador.ViewModels.Tests.Shared;
using GlmSharp;

namespace Eltador.ViewModels.Tests.Views;

/// <summary>The host's container over a fresh temp folder, with helpers that act as the CAD user does; one per test.</summary>
public sealed class ViewsHost : TestHost
{
    public CadDocuments Documents => (CadDocuments)Container.Resolve<ICadDocuments>();
    public CadViews Views => (CadViews)Container.Resolve<ICadViews>();

    /// <summary>The document the host opens at start (Documents/Untitled.cad), active and shown by the renderer.</summary>
    public CadDocument ActiveDocument => (CadDocument)Documents.ActiveDocument!;

    /// <summary>Opens a document under the root's Documents folder (the first one opened becomes active).</summary>
    public Task<CadDocument> OpenAsync(string fileName) =>
        Documents.OpenAsync(Path.Combine(RootFolder, "Documents", fileName));

    /// <summary>Adds a perspective view at the given position, as a CAD user saves one.</summary>
    public Task<ICadView> AddViewAsync(ICadDocument document, string name, double x = 0, SunPosition? sun = null) =>
        Views.AddViewAsync(document, name, new PerspectiveCamera { Position = new dvec3(x, 1.7, 5) }, sun);

    /// <summary>Starts the renderer and the live rendering session on the active document, as the host does when the user starts the renderer.</summary>
    public async Task<Eltador.ViewModels.Renderer.RendererWindowViewModel> StartSessionAsync()
    {
        var eltador = Resolve<Eltador.RendererApi.EltadorInstance>();
        if (!eltador.IsRunning)
            eltador.Start();
        var window = Resolve<Eltador.ViewModels.Renderer.RendererWindowViewModel>();
        await window.StartCadRenderingSessionAsync(Task.CompletedTask, CancellationToken.None);
        return window;
    }

    /// <summary>Reads on the host's UI thread, as a bound view does (the panels change their collections there).</summary>
    public T OnUi<T>(Func<T> read)
    {
        T result = default!;
        Resolve<IDispatcher>().Invoke(() => result = read());
        return result;
    }
}
