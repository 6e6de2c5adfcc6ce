using Eltador.Cad.Documents;
using Eltador.EltadorSettings;
using Eltador.RendererApi;
using Eltador.ViewModels.GeneralSettings;
using Eltador.ViewModels.Renderer;
using Xunit;

namespace Eltador.ViewModels.Tests.Settings;

/// <summary>
/// Renderer updates are announced through static events that every container's observers hear
/// (the RPC observer, the BIM cache), and the temp folder is process-wide, so the tests that
/// update scenes or write temp files run apart from all others.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class RendererUpdatesCollection
{
    public const string Name = "Settings.RendererUpdates";
}

[Collection(RendererUpdatesCollection.Name)]
public class RevitSettingsTests : ContainerTestBase
{
    [Fact]
    public async Task HintsAtAReExportUntilTheRendererTakesTheChangedRpcSetting()
    {
        var eltador = (EltadorInstance)Resolve<IEltadorInstance>();
        eltador.Start();
        var settings = Resolve<RevitSettingsViewModel>();
        Assert.False(settings.ReplaceRpcChanged);

        settings.ReplaceRpc.ActiveValue = !settings.ReplaceRpc.ActiveValue;

        Assert.True(settings.ReplaceRpcChanged);
        // The settings window opened again still knows what the last export used.
        Assert.True(Resolve<RevitSettingsViewModel>().ReplaceRpcChanged);

        var scene = Resolve<EltadorSceneFactory>()(eltador, Task.CompletedTask, Resolve<ICadDocuments>().ActiveDocument!);
        await scene.RendererFullUpdateAsync();

        Assert.False(settings.ReplaceRpcChanged);
    }
}
