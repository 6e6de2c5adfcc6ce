/*
 * Tests the light management panel and light editor view models against a render host whose
 * document holds one spot light and one point light. StartWithTwoLightsAsync pushes that world
 * through CadRenderingSync and then starts a rendering session. The panel and editors are created
 * and changed through HostDispatcher. Their lists and previews update asynchronously, so checks
 * poll with RenderHost.WaitUntilAsync. The tests cover listing, filtering and selecting lights,
 * the lifetime of temporary, new, duplicated and activated presets, preset name uniqueness, and
 * intensity and radius previews with the stored override they produce.
 */
using System.Collections.Immutable;
using Eltador.Cad.EmbeddedData;
using Eltador.Cad.ExportedWorld;
using Eltador.Cad.FlatWorld;
using Eltador.Cad.RenderingSync;
using Eltador.Host;
using Eltador.ViewModels.LightManagement;
using GlmSharp;
using Xunit;

namespace Eltador.ViewModels.Tests.Render;

public sealed class LightPanelTests : IDisposable
{
    private readonly RenderHost _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>A document with a spot light and a point light, shown in the renderer.</summary>
    private async Task<EltadorScene> StartWithTwoLightsAsync()
    {
        // Content ids 1 and 2 are placed by instances 11 and 12; the persistent ids "spot" and
        // "point" are how later tests pick the panel rows.
        var document = await _host.OpenAsync();
        var contents = ImmutableDictionary<FlatWorldContentId, ExportedModelContent>.Empty
            .Add(new FlatWorldContentId(1), new ExportedSpotLight { Intensity = 100, BeamAngle = Math.PI / 4 })
            .Add(new FlatWorldContentId(2), new ExportedPointLight { Intensity = 200, LightSourceRadius = 0.1 });
        var instances = ImmutableDictionary<FlatWorldContentInstanceId, FlatWorldContentInstance>.Empty
            .Add(new FlatWorldContentInstanceId(11), new FlatWorldContentInstance { Content = new FlatWorldContentId(1), PersistentId = ["spot"] })
            .Add(new FlatWorldContentInstanceId(12), new FlatWorldContentInstance { Content = new FlatWorldContentId(2), PersistentId = ["point"] });
        // The world is set before the session starts, with no materials, so the session opens on
        // these two lights.
        await _host.Resolve<CadRenderingSync>().SetWorldAsync(document,
            new FlatWorldSnapshot(instances, contents, ImmutableDictionary<FlatWorldMaterialId, WorldGraphMaterial>.Empty));
        var window = await _host.StartSessionAsync();
        return window.Scene!;
    }

    /// <summary>
    /// The panel is resolved inside the dispatcher so that it is built on the host's UI thread.
    /// </summary>
    private Task<LightManagementViewModel> OpenPanelAsync() =>
        _host.Resolve<HostDispatcher>().InvokeAsync(() => _host.Resolve<LightManagementViewModel>());

    [Fact]
    public async Task ListsTheSceneLightsFiltersThemAndSelectsThemInTheScene()
    {
        var scene = await StartWithTwoLightsAsync();
        var panel = await OpenPanelAsync();
        await RenderHost.WaitUntilAsync(() => panel.Lights.Count == 2, "two lights listed");

        // Comparing the listed names with their own sorted order checks that the panel lists
        // lights by name.
        Assert.Equal(panel.Lights.Select(l => l.Name).OrderBy(n => n), panel.Lights.Select(l => l.Name));

        await _host.Resolve<HostDispatcher>().InvokeAsync(() => panel.SearchText = "spot");
        await RenderHost.WaitUntilAsync(() => panel.Lights.Count == 1, "one light after the search");
        // The filter "spot" is lower case; the remaining light's name is matched ignoring case.
        Assert.Contains("Spot", panel.Lights[0].Name, StringComparison.OrdinalIgnoreCase);

        await _host.Resolve<HostDispatcher>().InvokeAsync(() => panel.SearchText = "");
        await RenderHost.WaitUntilAsync(() => panel.Lights.Count == 2, "both lights again");
        // SelectAll on the panel must mark every light item of the scene's CAD world as selected.
        await _host.Resolve<HostDispatcher>().InvokeAsync(() => panel.SelectAll = true);

        Assert.True(panel.SelectAll);
        Assert.All(scene.CadWorld.LightItems, l => Assert.True(l.IsSelected));
    }

    [Fact]
    public async Task DropsTheUnsavedFirstPresetWhenThePanelCloses()
    {
        await StartWithTwoLightsAsync();
        var lights = _host.Resolve<ILightManagement>();
        var panel = await OpenPanelAsync();
        // Added after the panel opened and never saved, this first preset counts as temporary;
        // disposing the panel removes it, leaving no presets.
        await lights.AddPresetAsync("Day");
        Assert.True(panel.HasTemporaryPreset);

        await _host.Resolve<HostDispatcher>().InvokeAsync(panel.Dispose);

        Assert.Empty(lights.Presets);
    }

    [Fact]
    public async Task ActivatesTheFirstPresetWhenNoneIsActive()
    {
        await StartWithTwoLightsAsync();
        var lights = _host.Resolve<ILightManagement>();
        await lights.AddPresetAsync("Day");
        await lights.AddPresetAsync("Night");
        // Two presets exist and none is active; opening the panel must activate the first listed
        // one and leave the panel editable.
        Assert.Null(lights.ActivePreset);

        var panel = await OpenPanelAsync();

        await RenderHost.WaitUntilAsync(() => lights.ActivePreset != null, "a preset activated");
        Assert.Equal(panel.Presets[0].Id, lights.ActivePreset);
        Assert.False(panel.IsReadOnly);
    }

    [Fact]
    public async Task RefusesToRenameAPresetToAnotherPresetsName()
    {
        await StartWithTwoLightsAsync();
        var lights = _host.Resolve<ILightManagement>();
        await lights.AddPresetAsync("Day");
        await lights.AddPresetAsync("Night");
        var panel = await OpenPanelAsync();
        await RenderHost.WaitUntilAsync(() => panel.Presets.Count == 2, "two presets listed");
        var night = panel.Presets.Single(p => p.Name == "Night");

        await _host.Resolve<HostDispatcher>().InvokeAsync(() =>
        {
            night.EditCommand.Execute(null);
            // " day " differs from "Day" only in case and spaces, yet it must count as a duplicate
            // name and block saving.
            night.Name = " day ";
        });

        Assert.False(night.IsUniqueName);
        Assert.False(night.SaveCommand.CanExecute(null));
    }

    [Fact]
    public async Task ScalesTheIntensityOfSeveralLightsPreviewsItAndSavesThemInOneOverride()
    {
        await StartWithTwoLightsAsync();
        var lights = _host.Resolve<ILightManagement>();
        var day = await lights.AddPresetAsync("Day");
        // Applying the preset makes the editor's previews and saves go into Day.
        lights.ApplyPreset(day.Id);
        var panel = await OpenPanelAsync();
        await RenderHost.WaitUntilAsync(() => panel.Lights.Count == 2, "two lights listed");
        var spot = panel.Lights.Single(l => l.PersistentId.Equals(new CadPersistentId(["spot"])));
        var point = panel.Lights.Single(l => l.PersistentId.Equals(new CadPersistentId(["point"])));
        var writes = 0;
        // Counts writes to the embedded preset data; Interlocked is used because the event may be
        // raised off the test thread.
        _host.Resolve<ICadEmbeddedData>().LightPresets.DataObjectsModified += (_, _) => Interlocked.Increment(ref writes);
        var ui = _host.Resolve<HostDispatcher>();
        var editor = await ui.InvokeAsync(() => new LightEditorViewModel(lights, spot, point));

        // Step 5 is expected to move each light 0.2 of the way from its own intensity toward 1 000
        // 000: the spot goes from 100 to 100 + 999 900 × 0.2 = 200 080, and the point from 200 to
        // 200 160, which matches the windows polled below.
        await ui.InvokeAsync(() => editor.Intensity.ScalingStep = 5);

        Assert.True(editor.HasChanges);
        await RenderHost.WaitUntilAsync(() => lights.TryGetOverride(spot.PersistentId, out _)
            && spot.Intensity is > 200_079 and < 200_081 && point.Intensity is > 200_159 and < 200_161, "the preview shown in the panel");
        Assert.True(lights.TryGetOverride(spot.PersistentId, out var spotPreview));
        Assert.True(lights.TryGetOverride(point.PersistentId, out var pointPreview));
        // Precision 0 compares the values rounded to whole numbers.
        Assert.Equal(100 + (1_000_000 - 100) * 0.2, spotPreview.Properties.Intensity!.Value, 0);
        Assert.Equal(200 + (1_000_000 - 200) * 0.2, pointPreview.Properties.Intensity!.Value, 0);

        await ui.InvokeAsync(editor.Save);
        await RenderHost.WaitUntilAsync(() => writes > 0, "the saved override");

        // Saving both lights must give exactly one write to the preset data, not one per light.
        Assert.Equal(1, writes);
        Assert.True(lights.TryGetFullPreset(day.Id, out var stored));
        Assert.Equal(100 + (1_000_000 - 100) * 0.2, stored.Lights[spot.PersistentId].Properties.Intensity!.Value, 0);
        Assert.Equal(200 + (1_000_000 - 200) * 0.2, stored.Lights[point.PersistentId].Properties.Intensity!.Value, 0);
    }

    [Fact]
    public async Task PreviewsTheEditOfOneLight()
    {
        await StartWithTwoLightsAsync();
        var lights = _host.Resolve<ILightManagement>();
        lights.ApplyPreset((await lights.AddPresetAsync("Day")).Id);
        var panel = await OpenPanelAsync();
        await RenderHost.WaitUntilAsync(() => panel.Lights.Count == 2, "two lights listed");
        var point = panel.Lights.Single(l => l.PersistentId.Equals(new CadPersistentId(["point"])));
        var ui = _host.Resolve<HostDispatcher>();
        // The editor gets only the point light; radius and intensity are set in one dispatcher
        // call.
        var editor = await ui.InvokeAsync(() => new LightEditorViewModel(lights, point));

        await ui.InvokeAsync(() =>
        {
            editor.Radius.DoubleValue = 0.7;
            editor.Intensity.DoubleValue = 500;
        });

        // Radius is a float, so it is compared within a window rather than for equality.
        await RenderHost.WaitUntilAsync(() => point.Intensity == 500 && point.Radius is > 0.69f and < 0.71f, "the preview shown in the panel");
        Assert.True(lights.TryGetOverride(point.PersistentId, out var config));
        Assert.Equal(500, config.Properties.Intensity!.Value);
        Assert.Equal(0.7f, config.Properties.Radius!.Value, 3);
    }

    [Fact]
    public async Task DuplicatesUnderTheNextFreeNameAndDropsACancelledNewPreset()
    {
        await StartWithTwoLightsAsync();
        var lights = _host.Resolve<ILightManagement>();
        var ui = _host.Resolve<HostDispatcher>();
        var day = await lights.AddPresetAsync("Day");
        lights.ApplyPreset(day.Id);
        var panel = await OpenPanelAsync();
        await RenderHost.WaitUntilAsync(() => panel.Presets.Count == 1, "one preset listed");
        var dayRow = panel.Presets[0];
        // Day is the only preset and the applied one; its row offers no delete.
        Assert.False(dayRow.DeleteCommand.CanExecute(null));

        // InvokeAsync of an async method yields a task of a task: the outer await waits for the
        // dispatcher and the inner one for the duplication itself.
        await await ui.InvokeAsync(dayRow.DuplicateAsync);
        await RenderHost.WaitUntilAsync(() => panel.Presets.Count == 2, "the duplicate listed");
        // The copy takes the next free numbered name and is saved, not temporary.
        Assert.Contains(lights.Presets, p => p.Name == "Day 2" && !p.IsTemporary);

        await ui.InvokeAsync(() => panel.AddPresetCommand.Execute(null));
        // Presets is read inside the dispatcher because the panel changes it on the UI thread.
        await RenderHost.WaitUntilAsync(() => ui.Invoke(() => panel.Presets.Any(p => p.IsNew == true && p.IsEditing)), "the new preset in edit mode");
        var added = await ui.InvokeAsync(() => panel.Presets.Single(p => p.IsNew == true));
        Assert.True(added.IsEditing);

        await ui.InvokeAsync(() => added.CancelCommand.Execute(null));
        // Cancelling a new preset deletes it from the light management, back to Day and its copy.
        await RenderHost.WaitUntilAsync(() => lights.Presets.Count == 2, "the cancelled preset deleted");
        Assert.DoesNotContain(lights.Presets, p => p.Id == added.Id);
    }
}
