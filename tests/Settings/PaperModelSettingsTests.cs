/*
 * Checks that the paper model panel writes the filter direction and the chosen CAD instances into
 * the settings data, and that removing one instance stores only the rest. It runs in the renderer
 * updates collection, starts a rendering session first, and makes every panel change through the
 * UI dispatcher.
 */
using Eltador.EltadorSettings;
using Eltador.ViewModels.PaperModel;
using Eltador.ViewModels.Settings.Visual;
using Eltador.ViewModels.Tests.Shared;
using Xunit;
using Setting = Eltador.EltadorSettings.Setting;

namespace Eltador.ViewModels.Tests.Settings;

[Collection(RendererUpdatesCollection.Name)]
public class PaperModelSettingsTests : ContainerTestBase
{
    [Fact]
    public async Task StoresTheChosenInstancesAndTheFilterDirection()
    {
        await StartRenderingSessionAsync();
        var paperModel = Resolve<PaperModelSettingsViewModel>();
        var data = Resolve<ISettingsDataProvider>().CurrentSettingsData;
        var variant = Guid.NewGuid();
        // Two instance ids, so removing one leaves a single id that can be compared exactly.
        CadPersistentId[] chosen = [new(["tree-1"]), new(["tree-2"])];

        var ui = Resolve<IDispatcher>();
        // Both changes run on the dispatcher, where the view model's writes to the settings data
        // take place.
        ui.Invoke(() =>
        {
            paperModel.IsFilterInverted = true;
            paperModel.AddAssetSelection(variant, chosen);
        });

        // An inverted filter is stored as an Exclusion filter.
        Assert.Equal(PaperModelFilterType.Exclusion, data.GetValue<Setting.PaperModelFilterType, PaperModelFilterType>());
        // Compared as sets, so the stored order of the instances does not matter.
        Assert.Equal(chosen.ToHashSet(), PaperModelConvert.Parse(data.GetValue<Setting.PaperModelFilterInstances, string>()).ToHashSet());

        ui.Invoke(() => paperModel.RemoveAssetSelection(variant, [chosen[0]]));

        // After chosen[0] is removed, only chosen[1] remains in the parsed list.
        Assert.Equal([chosen[1]], PaperModelConvert.Parse(data.GetValue<Setting.PaperModelFilterInstances, string>()));
    }
}
