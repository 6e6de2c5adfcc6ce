using Autofac;
using Eltador.EltadorSettings;
using Eltador.Host;
using Eltador.ViewModels.Tests.Shared;

namespace Eltador.ViewModels.Tests.Settings;

/// <summary>
/// A fresh temp root and the example host's container for each test.
/// </summary>
public abstract class ContainerTestBase : TestHost
{
    /// <summary>What the host program hands over instead of the example's stand-ins (e.g. another host CAD).</summary>
    protected Action<ContainerBuilder>? HostOverrides { get; set; }

    protected override IContainer CreateContainer() =>
        HostOverrides is null ? base.CreateContainer() : CreateContainer(null, HostOverrides);

    /// <summary>The user's settings.json as the host's directories place it.</summary>
    protected string UserSettingsFile => Path.Combine(RootFolder, "App", "Documents",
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
}
