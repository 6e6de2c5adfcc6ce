/*
 * Checks that the ReplaceRpc setting is flagged as changed from the value the renderer last took.
 * The flag carries over to a newly resolved settings view model. It stays set until a full
 * renderer update of a scene built for the active document clears it.
 */
using Eltador.Cad.Documents;
using Eltador.EltadorSettings;
using Eltador.RendererApi;
using Eltador.ViewModels.GeneralSettings;
using Eltador.ViewModels.Renderer;
using Eltador.ViewModels.Tests.Shared;
using Xunit;

namespace Eltador.ViewModels.Tests.Settings;

/// <summary>
/// Sharing this collection with the content tests makes xUnit run them one after the other rather
/// than in parallel.
/// </summary>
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

        // The scene factory is called with the started instance, an already completed task and the
        // active document.
        var scene = Resolve<EltadorSceneFactory>()(eltador, Task.CompletedTask, Resolve<ICadDocuments>().ActiveDocument!);
        await scene.RendererFullUpdateAsync();

        Assert.False(settings.ReplaceRpcChanged);
    }
}
