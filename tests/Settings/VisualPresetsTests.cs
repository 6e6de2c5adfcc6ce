/*
 * Exercises the preset manager against an opened drawing: creating, editing and saving presets,
 * switching between them, and renaming and deleting them. Each test opens a document through
 * OpenDocumentAsync, then drives the manager while reading and writing values through the current
 * settings data.
 */
using Eltador.Cad.Documents;
using Eltador.EltadorSettings;
using Xunit;
using Setting = Eltador.EltadorSettings.Setting;

namespace Eltador.ViewModels.Tests.Settings;

public class VisualPresetsTests : ContainerTestBase
{
    private async Task<VisualSettingsManager> OpenDocumentAsync()
    {
        // The manager is resolved before the document opens, so it already exists when the open
        // happens.
        var manager = Resolve<VisualSettingsManager>();
        await Resolve<CadDocuments>().OpenAsync(Path.Combine(RootFolder, "house.cad"));
        return manager;
    }

    [Fact]
    public async Task CreatesEditsAndSavesAPresetInTheDocument()
    {
        var manager = await OpenDocumentAsync();
        var settings = Resolve<ISettingsDataProvider>().CurrentSettingsData;
        var saved = new List<PresetSavedEventArgs>();

        await manager.CreatePresetAsync("Studio");
        // Subscribed after creation, so only the explicit save below is counted.
        manager.PresetSaved += (_, e) => saved.Add(e);
        settings.SetValue<Setting.FieldOfView, float>(55f);
        Assert.True(manager.HasUnsavedChanges);
        await manager.SaveVisualSettingsIntoActivePresetAsync();

        // Resolving again yields the same manager instance.
        Assert.Same(manager, Resolve<VisualSettingsManager>());
        Assert.Equal("Studio", manager.ActivePreset.Name);
        Assert.Contains(manager.AllPresets, p => p.Name == "Studio");
        Assert.False(manager.HasUnsavedChanges);
        Assert.Single(saved);
        Assert.True(manager.TryGetPresetSettingsById(manager.ActivePreset.Id, out var stored));
        Assert.True(stored.TryGetValue(out Setting.FieldOfView fieldOfView));
        Assert.Equal(55f, fieldOfView.Value);
    }

    [Fact]
    public async Task SwitchingPresetsSavesTheEditedOneAndLoadsTheOther()
    {
        var manager = await OpenDocumentAsync();
        var settings = Resolve<ISettingsDataProvider>().CurrentSettingsData;
        await manager.CreatePresetAsync("Day");
        var day = manager.ActivePreset;
        settings.SetValue<Setting.SunPower, float>(90f);
        // Duplicated while SunPower is 90, then edited to 5 in the duplicate. Switching back must
        // save 5 into the duplicate and load 90 from Day.
        var night = await manager.DuplicatePresetAsync(day.Id);
        await manager.SetActivePresetAsync(night.Id);
        settings.SetValue<Setting.SunPower, float>(5f);

        await manager.SetActivePresetAsync(day.Id);

        Assert.StartsWith("Day ", night.Name);
        Assert.Equal(90f, settings.GetValue<Setting.SunPower, float>());
        Assert.True(manager.TryGetPresetSettingsById(night.Id, out var nightSettings));
        Assert.True(nightSettings.TryGetValue(out Setting.SunPower sunPower));
        Assert.Equal(5f, sunPower.Value);
    }

    [Fact]
    public async Task RenamesAndDeletesPresetsButKeepsTheLastOne()
    {
        var manager = await OpenDocumentAsync();
        await manager.CreatePresetAsync("A");
        var a = manager.ActivePreset;
        await manager.CreatePresetAsync("B");

        await manager.RenamePresetAsync(a.Id, "Renamed");
        // ToList takes a snapshot first, so the deletes do not change the sequence being looped
        // over.
        foreach (var other in manager.AllPresets.Where(p => p.Id != a.Id).ToList())
        {
            await manager.DeletePresetAsync(other.Id);
        }

        var only = Assert.Single(manager.AllPresets);
        Assert.Equal("Renamed", only.Name);
        // Deleting the last remaining preset is expected to throw and leave that preset in place.
        await Assert.ThrowsAnyAsync<Exception>(() => manager.DeletePresetAsync(only.Id));
        Assert.Single(manager.AllPresets);
    }
}
