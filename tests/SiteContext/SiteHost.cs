using System.Globalization;
using Autofac;
using Eltador.Cad.Documents;
using Eltador.Host;
using Eltador.RendererApi;
using Eltador.ViewModels.Renderer;
using Eltador.ViewModels.Tests.Shared;

namespace Eltador.ViewModels.Tests.SiteContext;

/// <summary>The example host's container over a fresh root folder, with the CAD documents and the renderer window of the host.</summary>
public sealed class SiteHost : TestHost
{
    /// <param name="prepareRoot">Places files under the root folder before the host starts (e.g. a server's data file).</param>
    public SiteHost(Action<string>? prepareRoot = null)
    {
        prepareRoot?.Invoke(RootFolder);
    }

    /// <summary>
    /// The host runs in English: site names are shown in the host's UI language, and a host built elsewhere in
    /// another language leaves the process's UI culture (the default of ExampleHost) in that language.
    /// </summary>
    protected override IContainer CreateContainer() => CreateContainer(CultureInfo.GetCultureInfo("en-US"), null);

    public HostDispatcher Dispatcher => Resolve<HostDispatcher>();

    /// <summary>Opens a document in the CAD stand-in and makes it the active one, as the CAD user does.</summary>
    public async Task<ICadDocument> OpenDocumentAsync(string name = "House.dwg")
    {
        var documents = Resolve<CadDocuments>();
        var document = await documents.OpenAsync(Path.Combine(RootFolder, "Documents", name));
        await documents.ActivateAsync(document);
        return document;
    }

    /// <summary>Opens a document and starts the rendering session on it; returns the renderer window's main scene.</summary>
    public async Task<EltadorScene> OpenSceneAsync(string name = "House.dwg", bool reuseOpenDocument = false)
    {
        if (!reuseOpenDocument)
        {
            await OpenDocumentAsync(name);
        }

        var eltador = Resolve<EltadorInstance>();
        if (!eltador.IsRunning)
        {
            eltador.Start();
        }

        var window = Resolve<RendererWindowViewModel>();
        await window.StartCadRenderingSessionAsync(Task.CompletedTask, CancellationToken.None);
        return window.Scene!;
    }

    /// <summary>Resolves (and so constructs) on the UI thread, as a view would.</summary>
    public Task<T> OnUiAsync<T>(Func<T> create) => Dispatcher.InvokeAsync(create);

    public override void Dispose()
    {
        // The host program exits, which ends the subscriptions of the current mode's view models.
        if (IsContainerCreated)
        {
            Resolve<HostApplicationState>().Exit();
        }

        base.Dispose();
    }
}
