using Autofac;
using Eltador.Accounts.Services;
using Eltador.Host;
using SkiaSharp;

namespace Eltador.ViewModels.Tests.AssetLibrary;

/// <summary>The example host's container over a fresh root folder; one per test.</summary>
public sealed class AssetLibraryHost : IDisposable
{
    /// <param name="uiCulture">The host's UI language; null: the example's default (built by <see cref="ExampleHost"/>).</param>
    public AssetLibraryHost(string? uiCulture = null)
    {
        Root = Path.Combine(Path.GetTempPath(), "eltador-assetlib-" + Guid.NewGuid().ToString("N"));
        if (uiCulture == null)
        {
            Container = ExampleHost.CreateContainer(Root);
            return;
        }

        // As ExampleHost builds it, with the host running in another language.
        var builder = new ContainerBuilder();
        builder.RegisterViewModelTypes();
        builder.RegisterModule<ViewModelsModule>();
        builder.RegisterModule(new HostModule(Root) { UiCulture = System.Globalization.CultureInfo.GetCultureInfo(uiCulture) });
        Container = builder.Build();
    }

    public string Root { get; }

    public IContainer Container { get; }

    /// <summary>Where the services replacement keeps the uploads (Servers/Services).</summary>
    public string ServicesFolder => Path.Combine(Root, "Servers", "Services");

    public T Resolve<T>() where T : notnull => Container.Resolve<T>();

    public Task SignInAsync() => Resolve<IChaosAccountManager>().LoginAsync();

    /// <summary>Opens a document in the CAD stand-in and makes it the active one.</summary>
    public async Task<Eltador.Cad.Documents.ICadDocument> OpenDocumentAsync(string fileName = "House.dwg")
    {
        var documents = Resolve<Eltador.Cad.Documents.CadDocuments>();
        var document = await documents.OpenAsync(Path.Combine(Root, "Documents", fileName));
        await documents.ActivateAsync(document);
        return document;
    }

    /// <summary>Opens a document and starts the live rendering session on it, as the host does when the user starts the renderer.</summary>
    public async Task<Eltador.ViewModels.Renderer.RendererWindowViewModel> StartSessionAsync()
    {
        await OpenDocumentAsync();
        var eltador = Resolve<Eltador.RendererApi.EltadorInstance>();
        if (!eltador.IsRunning)
            eltador.Start();
        var window = Resolve<Eltador.ViewModels.Renderer.RendererWindowViewModel>();
        await window.StartCadRenderingSessionAsync(Task.CompletedTask, CancellationToken.None);
        return window;
    }

    public static byte[] Png(int width, int height)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(SKColors.CornflowerBlue);
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    public static Task WaitUntilAsync(Func<bool> condition, string what) => Shared.TestHost.WaitUntilAsync(condition, what);

    public void Dispose()
    {
        Container.Dispose();
        try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
