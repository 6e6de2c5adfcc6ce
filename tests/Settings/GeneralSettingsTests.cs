/*
 * Drives the network and developer settings view models. Checks what lands in the host project
 * settings, the endpoint service, the user configuration and the data validator. The proxy test
 * counts Saved events to show that saving without changes writes nothing.
 */
using Eltador.Configuration;
using Eltador.Host;
using Eltador.ViewModels.Endpoints;
using Eltador.ViewModels.GeneralSettings;
using Xunit;

namespace Eltador.ViewModels.Tests.Settings;

public class GeneralSettingsTests : ContainerTestBase
{
    [Fact]
    public async Task EditsTheProxySavesOnlyChangesAndTestsTheConnection()
    {
        var network = Resolve<NetworkSettingsViewModel>();
        var projectSettings = (HostProjectSettings)Resolve<IProjectSettings>();
        var saves = 0;
        projectSettings.Saved += (_, _) => saves++;

        network.ProxyUrlString = "http://proxy.local";
        network.ProxyPort = 3128;
        network.Save();
        // Nothing changed since the first Save, so this call raises no Saved event and saves stays
        // at 1.
        network.Save();
        var result = await network.TestAsync();

        Assert.Equal(1, saves);
        Assert.Equal("http://proxy.local", projectSettings.WebProxySettings.Url);
        // The port is stored as a short, so the expected 3128 is cast before comparing.
        Assert.Equal((short)3128, projectSettings.WebProxySettings.Port);
        // The licence stand-in has no licence server to reach.
        Assert.Equal(Eltador.License.ConnectionTestState.Error, result.ConnectionTestState);
        Assert.True(network.HasConnectionError);
    }

    [Fact]
    public void AnEmptyProxyAddressIsReported()
    {
        var network = Resolve<NetworkSettingsViewModel>();
        // A valid address is set first, so the blank one replaces a value, and the validator is
        // expected to record exactly one error.
        network.ProxyUrlString = "http://proxy.local";

        network.ProxyUrlString = " ";

        Assert.Single(((HostDataValidator)Resolve<IDataValidator>()).Errors);
    }

    [Fact]
    public void SwitchesTheEndpointAndFindsTheRendererRoot()
    {
        var developer = Resolve<DeveloperSettingsViewModel>();
        var rendererRoot = Path.Combine(RootFolder, "r");
        Directory.CreateDirectory(Path.Combine(rendererRoot, "SystemData", "Textures"));
        var binaries = Path.Combine(rendererRoot, "build", "bin");
        // Picks any endpoint type other than the current one, so that setting it is a real change.
        var other = developer.PluginEndpointTypes.First(t => t != developer.UsedWebservicesEndpoints);

        developer.UsedWebservicesEndpoints = other;
        // Only SystemData/Textures exists under r and the binaries folder is never created. Even
        // so, r is expected as the root and build/bin as the binaries path relative to it.
        developer.RendererBinariesPath = binaries;

        Assert.Equal(other, Resolve<IWebServiceEndpoints>().CurrentEndpointType);
        Assert.Equal(other, Resolve<IProjectSettings>().WebservicesEndpoint);
        var renderer = Resolve<IEltadorConfigurationProvider>().LoadUserConfiguration()?.Renderer;
        Assert.NotNull(renderer);
        Assert.Equal(rendererRoot, renderer.RootDir);
        Assert.Equal(Path.Combine("build", "bin"), renderer.BinariesDir);
    }

    [Fact]
    public void TheVulkanResourcesMustBeFoundAboveTheRendererBinaries()
    {
        // The path has no renderer resources above it, so the environment-variable lookup throws
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => DeveloperSettingsViewModel.GetVulkanEnvironmentVariables(Path.Combine(RootFolder, "x")));
    }
}
