using Autofac;
using Eltador.EltadorSettings;
using Eltador.Host;

namespace Eltador.ViewModels.Tests.Settings;

/// <summary>
/// A fresh temp root and the example host's container for each test.
/// </summary>
public abstract class ContainerTestBase : IDisposable
{
    private IContainer? _container;

    protected ContainerTestBase()
    {
        Root = Path.Combine(Path.GetTempPath(), "eltador-settings-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
    }

    protected string Root { get; }

    /// <summary>Built on first use, so a test can place files before the singletons read them.</summary>
    protected IContainer Container => _container ??= BuildContainer();

    /// <summary>What the host program hands over instead of the example's stand-ins (e.g. another host CAD).</summary>
    protected Action<ContainerBuilder>? HostOverrides { get; set; }

    private IContainer BuildContainer()
    {
        if (HostOverrides is null)
        {
            return ExampleHost.CreateContainer(Root);
        }

        // As ExampleHost builds it, with the overrides registered last.
        var builder = new ContainerBuilder();
        builder.RegisterViewModelTypes();
        builder.RegisterModule<ViewModelsModule>();
        builder.RegisterModule(new HostModule(Root));
        HostOverrides(builder);
        return builder.Build();
    }

    protected T Resolve<T>() where T : notnull => Container.Resolve<T>();

    /// <summary>The user's settings.json as the host's directories place it.</summary>
    protected string UserSettingsFile => Path.Combine(Root, "App", "Documents",
        SettingsDataProvider.SettingsDirectoryName, SettingsDataProvider.DefaultSettingsFileName);

    protected void WriteUserSettings(string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(UserSettingsFile)!);
        File.WriteAllText(UserSettingsFile, json);
    }

    /// <summary>As the host does at start: the renderer runs and the renderer window shows the active document.</summary>
    protected async Task StartRenderingSessionAsync()
    {
        Resolve<Eltador.RendererApi.EltadorInstance>().Start();
        var window = Resolve<Eltador.ViewModels.Renderer.RendererWindowViewModel>();
        await Resolve<HostDispatcher>().RunAsync(() => window.StartCadRenderingSessionAsync(Task.CompletedTask));
    }

    public void Dispose()
    {
        _container?.Dispose();
        try
        {
            Directory.Delete(Root, recursive: true);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
