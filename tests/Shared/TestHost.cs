using System.Globalization;
using Autofac;
using Eltador.Host;

namespace Eltador.ViewModels.Tests.Shared;

/// <summary>
/// The example host's container (ExampleHost.CreateContainer, as the host program builds it) over a fresh temp root folder;
/// one per test. The container is built on first use, so a test can place files under the root before the singletons read them.
/// </summary>
public class TestHost : IDisposable
{
    private IContainer? _container;

    public TestHost()
    {
        RootFolder = Path.Combine(Path.GetTempPath(), "eltador-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(RootFolder);
    }

    public string RootFolder { get; }

    public IContainer Container => _container ??= CreateContainer();

    protected bool IsContainerCreated => _container is not null;

    /// <summary>Builds the container; a fixture that must hand over other host parts overrides it.</summary>
    protected virtual IContainer CreateContainer() => ExampleHost.CreateContainer(RootFolder);

    /// <summary>As ExampleHost builds it, with the host's UI language set and other host parts registered last.</summary>
    protected IContainer CreateContainer(CultureInfo? uiCulture, Action<ContainerBuilder>? hostOverrides)
    {
        var builder = new ContainerBuilder();
        builder.RegisterViewModelTypes();
        builder.RegisterModule<ViewModelsModule>();
        builder.RegisterModule(new HostModule(RootFolder) { UiCulture = uiCulture });
        hostOverrides?.Invoke(builder);
        return builder.Build();
    }

    public virtual T Resolve<T>() where T : notnull => Container.Resolve<T>();

    /// <summary>Waits (at most 5 s) until the condition holds; work of the library runs on other threads.</summary>
    public static async Task WaitUntilAsync(Func<bool> condition, string what = "the condition")
    {
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException("Timed out waiting for: " + what);
            }

            await Task.Delay(10);
        }
    }

    public virtual void Dispose()
    {
        _container?.Dispose();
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
