using Autofac;
using Eltador.Cad.Documents;
using Eltador.Host;
using Eltador.RendererApi;
using Eltador.ViewModels.Renderer;

namespace Eltador.ViewModels.Tests.SiteContext;

/// <summary>The example host's container over a fresh root folder, with the CAD documents and the renderer window of the host.</summary>
public sealed class SiteHost : IDisposable
{
    /// <param name="prepareRoot">Places files under the root folder before the host starts (e.g. a server's data file).</param>
    public SiteHost(Action<string>? prepareRoot = null)
    {
        RootFolder = Path.Combine(Path.GetTempPath(), "EltadorSiteTests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(RootFolder);
        prepareRoot?.Invoke(RootFolder);
        Container = ExampleHost.CreateContainer(RootFolder);
    }

    public string RootFolder { get; }

    public IContainer Container { get; }

    public HostDispatcher Dispatcher => Resolve<HostDispatcher>();

    public T Resolve<T>() where T : notnull => Container.Resolve<T>();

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

    public static async Task WaitUntilAsync(Func<bool> condition, int timeoutMs = 5000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > end)
            {
                throw new TimeoutException("Condition not reached.");
            }

            await Task.Delay(10);
        }
    }

    public void Dispose()
    {
        // The host program exits, which ends the subscriptions of the current mode's view models.
        Resolve<HostApplicationState>().Exit();
        Container.Dispose();
        try
        {
            Directory.Delete(RootFolder, recursive: true);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
