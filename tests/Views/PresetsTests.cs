/*
 * Checks the visual-settings presets panel against the VisualSettingsManager and the document's
 * embedded preset data, using a new ViewsHost for each test. WaitForPresetAsync polls the panel's
 * preset list on the UI thread until a preset with the given name appears, then fetches that
 * preset there. Tests call it after each change because the list updates asynchronously.
 */
using Eltador.EltadorSettings;
using Eltador.Host;
using Eltador.ViewModels.Presets;
using Xunit;

namespace Eltador.ViewModels.Tests.Views;

/// <summary>Managing the visual-settings presets stored in the document.</summary>
public class PresetsTests : IDisposable
{
    private readonly ViewsHost _host = new();

    public void Dispose() => _host.Dispose();

    private async Task<PresetViewModel> WaitForPresetAsync(PresetsPanelViewModel panel, string name)
    {
        // The predicate runs on the UI thread through OnUi on each poll, and the interpolated text
        // describes the wait if it times out.
        await ViewsHost.WaitUntilAsync(() => _host.OnUi(() => panel.AllPresets.Any(p => p.Name == name)), $"preset '{name}'");
        // Single fails if two presets share the name, so this also checks that names are not
        // duplicated.
        return _host.OnUi(() => panel.AllPresets.Single(p => p.Name == name));
    }

    [Fact]
    public async Task CreatesRenamesAndDeletesPresetsInTheDocument()
    {
        var panel = _host.Resolve<PresetsPanelViewModel>();
        var manager = _host.Resolve<VisualSettingsManager>();

        // Creation here runs through the host dispatcher, and the new preset is then expected to
        // become the selected one.
        await _host.Resolve<HostDispatcher>().RunAsync(() => panel.CreateNewPresetAsync("Sky"));
        var sky = await WaitForPresetAsync(panel, "Sky");
        await ViewsHost.WaitUntilAsync(() => panel.SelectedPreset?.Id == sky.Id, "the new preset selected");

        await sky.RenameAsync("Clear sky");
        var renamed = await WaitForPresetAsync(panel, "Clear sky");
        // Renaming keeps the preset's Id and changes only the name; the stored data is searched
        // for the new name as text.
        Assert.Equal(sky.Id, renamed.Id);
        Assert.Contains(_host.Resolve<Eltador.Cad.EmbeddedData.ICadEmbeddedData>().VisualSettingPresets.GetAllStoredData(_host.ActiveDocument),
            o => o.Data.Contains("Clear sky"));

        // The copy gets a name chosen by the panel, so the wait uses copy.Name. After deletion the
        // copy must be gone from both the panel and the manager.
        var copy = await panel.DuplicatePresetAsync(renamed.Id);
        await WaitForPresetAsync(panel, copy.Name);
        await panel.DeletePresetAsync(copy.Id);
        await ViewsHost.WaitUntilAsync(() => _host.OnUi(() => panel.AllPresets.All(p => p.Id != copy.Id)), "the copy deleted");
        Assert.DoesNotContain(manager.AllPresets, p => p.Id == copy.Id);
    }

    [Fact]
    public async Task SelectingAPresetMakesItTheActiveOne()
    {
        var panel = _host.Resolve<PresetsPanelViewModel>();
        await panel.CreateNewPresetAsync("Sky");
        await panel.CreateNewPresetAsync("Studio");
        var sky = await WaitForPresetAsync(panel, "Sky");
        var manager = _host.Resolve<VisualSettingsManager>();
        // The preset created last becomes the active one.
        Assert.Equal("Studio", manager.ActivePreset.Name);

        panel.SelectedPreset = sky;
        // Setting SelectedPreset is followed by UpdateActivePresetAsync before the manager is
        // checked.
        await panel.UpdateActivePresetAsync();

        Assert.Equal(sky.Id, manager.ActivePreset.Id);
    }

    [Fact]
    public async Task ExportedPresetImportsUnderTheFileName()
    {
        var panel = _host.Resolve<PresetsPanelViewModel>();
        await panel.CreateNewPresetAsync("Studio");
        var studio = await WaitForPresetAsync(panel, "Studio");
        // The preset is named Studio but the file is Sunny.json, so the import must take the name
        // Sunny from the file name.
        var file = Path.Combine(_host.RootFolder, "Sunny.json");

        await panel.SavePresetToFileAsync(studio.Id, file);
        await panel.ImportPresetAsync(file);

        Assert.True(File.Exists(file));
        await WaitForPresetAsync(panel, "Sunny");
    }

    [Fact]
    public async Task APresetNameMustBeUniqueIgnoringCaseAndNotEmpty()
    {
        var panel = _host.Resolve<PresetsPanelViewModel>();
        await panel.CreateNewPresetAsync("Sky");
        await panel.CreateNewPresetAsync("Studio");
        await WaitForPresetAsync(panel, "Sky");
        var studio = await WaitForPresetAsync(panel, "Studio");

        // " sky " is compared after trimming and ignoring case, so it clashes with Sky and yields
        // the NameExists error on Name.
        studio.Name = " sky ";
        Assert.True(studio.HasErrors);
        Assert.Equal([Eltador.Localization.VisualSettings.PresetSave_NameExists_Title], studio.GetErrors("Name").Cast<string>());

        // A name made only of spaces is rejected too.
        studio.Name = " ";
        Assert.True(studio.HasErrors);

        studio.Name = "Studio 2";
        Assert.False(studio.HasErrors);
    }

    [Fact]
    public async Task RenamingOnePresetLocksTheOthers()
    {
        var panel = _host.Resolve<PresetsPanelViewModel>();
        await panel.CreateNewPresetAsync("Sky");
        await panel.CreateNewPresetAsync("Studio");
        var sky = await WaitForPresetAsync(panel, "Sky");
        var studio = await WaitForPresetAsync(panel, "Studio");

        // While one preset is being renamed, the other presets and the creation of new presets are
        // locked; EndRenaming lifts the lock.
        sky.BeginRenaming();
        Assert.False(studio.EditingIsEnabled);
        Assert.True(sky.EditingIsEnabled);
        Assert.False(panel.CanCreateNewPreset);

        sky.EndRenaming();
        Assert.True(studio.EditingIsEnabled);
        Assert.True(panel.CanCreateNewPreset);
    }
}
