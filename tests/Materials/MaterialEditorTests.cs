/*
 * Drives the material editor window against the host's CAD materials: listing, filtering and
 * selecting entries, loading the selection into the editor, mapping each material kind to an
 * editor type, live preview in a running renderer and saving edits back. Tests add CAD materials
 * before opening the window and wait for the list's LoadTask. They select through SelectAsync,
 * which polls until the editor reports the material loaded, because loading completes
 * asynchronously after SelectEntry.
 */
using Eltador.Cad.Materials;
using Eltador.EltadorSettings;
using Eltador.ViewModels.Materials;
using Eltador.ViewModels.Materials.Listing;
using GlmSharp;
using SkiaSharp;
using Xunit;

namespace Eltador.ViewModels.Tests.Materials;

public sealed class MaterialEditorTests : IDisposable
{
    private readonly MaterialsHost _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// Red albedo (1, 0, 0) with metallic 1 and roughness 0.3. The load test reads these values
    /// back from the editor.
    /// </summary>
    private static DefaultMaterial RedMetal() => new()
    {
        Albedo = new ColorAlbedoSettings { Color = (ColorSource)new dvec3(1, 0, 0) },
        Reflection = new FullReflectionSettings { Metallic = 1, Specular = 0.5, Roughness = new PlainRoughnessSettings { Roughness = 0.3 } },
    };

    private async Task<MaterialEditorWindowViewModel> OpenWindowAsync()
    {
        var window = _host.Resolve<MaterialEditorWindowViewModel>();
        await window.MaterialListModel.LoadTask;
        return window;
    }

    /// <summary>
    /// Waits until editing is enabled, the requested name is shown and no update is running, all at
    /// once, so a test never reads a half-loaded editor.
    /// </summary>
    private static async Task SelectAsync(MaterialEditorWindowViewModel window, string name)
    {
        var entry = window.MaterialListModel.MaterialEntries.Single(e => e.Name == name);
        window.MaterialListModel.SelectEntry(entry);
        await MaterialsHost.WaitUntilAsync(() => window.MaterialEditorModel.MaterialEditingEnabled && window.MaterialEditorModel.MaterialName == name
                                    && !window.MaterialEditorModel.UpdatingMaterial, "the editor loads " + name);
    }

    [Fact]
    public async Task OpensTheEditorWindowForADocumentAndShowsTheLoadedMaterialInTheTitle()
    {
        _host.CadMaterials.AddMaterial(_host.Document, "Brick", RedMetal());
        using var window = await OpenWindowAsync();
        // With no material loaded, the title names only the document, House.
        Assert.Equal("Material Editor - House", window.Title);

        await SelectAsync(window, "Brick");

        Assert.Equal("Material Editor - House - Brick", window.Title);

        var raised = new List<string?>();
        window.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        var textures = _host.TempFile("Textures");
        // Changing the imported textures setting must raise PropertyChanged for TexturePath on the
        // window.
        _host.Resolve<ISettingsDataProvider>().CurrentSettingsData.SetValue<Eltador.EltadorSettings.Setting.ImportedTexturesPath, string>(textures);
        Assert.Contains(nameof(window.TexturePath), raised);
        Assert.Equal(textures, window.TexturePath);
    }

    [Fact]
    public async Task ListsFiltersAndSelectsTheDocumentsMaterials()
    {
        foreach (var name in new[] { "b", "A", "c" })
        {
            _host.CadMaterials.AddMaterial(_host.Document, name, RedMetal());
        }

        using var window = await OpenWindowAsync();
        var list = window.MaterialListModel;
        // Entries are sorted without regard to case, so b, A, c are listed as A, b, c.
        Assert.Equal(new[] { "A", "b", "c" }, list.MaterialEntries.Select(e => e.Name));

        // The query also ignores case, so B finds b. Setting it back to null restores the full
        // list.
        list.QueryText = "B";
        Assert.Equal(new[] { "b" }, list.MaterialEntries.Select(e => e.Name));
        list.QueryText = null;

        MaterialEntry? selected = null;
        list.MaterialEntrySelected += (_, e) => selected = e;
        var a = list.MaterialEntries.First();
        list.SelectEntry(a);
        Assert.True(a.IsSelected);
        Assert.Same(a, selected);
        // The selection is remembered per document in ISelectedMaterialCache.
        Assert.Equal(a.Id, _host.Resolve<ISelectedMaterialCache>().GetSelectedMaterial(_host.Document));

        // The material is removed from the CAD side and the list catches up asynchronously, so the
        // test polls for it.
        _host.CadMaterials.RemoveMaterial(MaterialEntryProvider.ExtractMaterialInstance(a.Id)!);
        await MaterialsHost.WaitUntilAsync(() => list.MaterialEntries.Count() == 2, "A is removed from the list");
        Assert.Equal(new[] { "b", "c" }, list.MaterialEntries.Select(e => e.Name));
    }

    [Fact]
    public async Task RemovesADeletedLibraryMaterialFromTheList()
    {
        _host.CadMaterials.AddMaterial(_host.Document, "Brick", RedMetal());
        // Added with a null document and named library; the list shows it next to the document's
        // Brick.
        var library = _host.CadMaterials.AddMaterial(null, "Steel", RedMetal());
        using var window = await OpenWindowAsync();
        var list = window.MaterialListModel;
        Assert.Equal(new[] { "Brick", "Steel" }, list.MaterialEntries.Select(e => e.Name));

        _host.CadMaterials.RemoveMaterial(library);

        await MaterialsHost.WaitUntilAsync(() => list.MaterialEntries.Count() == 1, "Steel is removed from the list");
        Assert.Equal(new[] { "Brick" }, list.MaterialEntries.Select(e => e.Name));
    }

    [Fact]
    public async Task LoadsTheSelectedMaterialIntoTheEditor()
    {
        _host.CadMaterials.AddMaterial(_host.Document, "Brick", RedMetal());
        using var window = await OpenWindowAsync();

        await SelectAsync(window, "Brick");

        var editor = window.MaterialEditorModel;
        Assert.Equal(MaterialType.Standard, editor.Type.ActiveValue);
        Assert.Equal(new SKColor(255, 0, 0), editor.AlbedoProperties.DiffuseColor.ActiveValue);
        Assert.Equal(1.0, editor.ReflectiveProperties.Metallic.ActiveValue);
        // Roughness is compared to 3 decimals.
        Assert.Equal(0.3, editor.ReflectiveProperties.Roughness.ActiveValue, 3);
        Assert.False(editor.HasUnsavedChanges);
    }

    [Fact]
    public async Task EditsUpdateTheListIconAndAreSavedToTheCadMaterial()
    {
        var brick = _host.CadMaterials.AddMaterial(_host.Document, "Brick", RedMetal());
        using var window = await OpenWindowAsync();
        await SelectAsync(window, "Brick");
        var editor = window.MaterialEditorModel;
        var entry = window.MaterialListModel.MaterialEntries.Single();

        // Setting the same colour three times must still lead to exactly one write when saving
        // below.
        for (int i = 0; i < 3; i++)
        {
            editor.AlbedoProperties.DiffuseColor.ActiveValue = SKColors.Blue;
        }

        Assert.True(editor.HasUnsavedChanges);
        // The list icon follows the edit before any save, while the stored CAD material is still
        // red.
        await MaterialsHost.WaitUntilAsync(() => entry.Color == SKColors.Blue, "the list icon turns blue");
        Assert.Equal(new SKColor(255, 0, 0), ((ExplicitColor)((DefaultMaterial)await brick.ReadAsync()).GetAlbedoColor()!).Color.ToSkColor());

        int echoes = 0, writes = 0;
        // echoes counts Replaced entry changes. Saving must not come back into the list as a
        // replacement.
        _host.Resolve<IMaterialEntryProvider>().MaterialEntriesChanged += (_, e) => echoes += e.Action == MaterialEntryChangeAction.Replaced ? 1 : 0;
        _host.CadMaterials.MaterialChanged += (_, _) => writes++;
        await window.SaveAsync();
        // The second save finds nothing unsaved, so writes stays at 1.
        await window.SaveAsync();

        Assert.Equal(1, writes);
        Assert.Equal(0, echoes);
        var saved = (DefaultMaterial)await brick.ReadAsync();
        Assert.Equal(new dvec3(0, 0, 1), ((ExplicitColor)((ColorAlbedoSettings)saved.Albedo!).Color!).Color);
        Assert.Equal(1.0, saved.Reflection!.Metallic);
        Assert.False(editor.HasUnsavedChanges);
    }

    [Fact]
    public async Task EditsAreShownInTheRunningRendererWithoutWritingTheCadMaterial()
    {
        var brick = _host.CadMaterials.AddMaterial(_host.Document, "Brick", RedMetal());
        var session = await _host.StartRenderingSessionAsync();
        using var window = await OpenWindowAsync();
        await SelectAsync(window, "Brick");
        // Before any edit the session has no overwritten materials.
        Assert.Empty(session.OverwrittenMaterials);

        window.MaterialEditorModel.AlbedoProperties.DiffuseColor.ActiveValue = SKColors.Blue;

        // The edit reaches the renderer as an overwritten material keyed by the CAD material.
        // Meanwhile the stored albedo stays (1, 0, 0) and the change stays unsaved.
        await MaterialsHost.WaitUntilAsync(() => session.OverwrittenMaterials.ContainsKey(brick), "the renderer gets the edit");
        var shown = Assert.IsType<DefaultMaterial>(session.OverwrittenMaterials[brick]);
        Assert.Equal(new dvec3(0, 0, 1), ((ExplicitColor)((ColorAlbedoSettings)shown.Albedo!).Color!).Color);
        var stored = (DefaultMaterial)await brick.ReadAsync();
        Assert.Equal(new dvec3(1, 0, 0), ((ExplicitColor)((ColorAlbedoSettings)stored.Albedo!).Color!).Color);
        Assert.True(window.MaterialEditorModel.HasUnsavedChanges);
    }

    /// <summary>
    /// Each row gives a material, the editor type expected for it and whether Metallic is locked.
    /// Only the clearcoat row leaves Metallic editable.
    /// </summary>
    public static TheoryData<Material, MaterialType, bool> LoadedTypes => new()
    {
        { new ClearcoatMaterial { Reflection = new FullReflectionSettings { Metallic = 1 } }, MaterialType.ClearCoat, false },
        { new SelfIlluminatedMaterial { Illumination = new IlluminationSettings { Strength = 5000 } }, MaterialType.Emissive, true },
        { new GlassMaterial { Transparency = new AlphaTransparencySettings { Opacity = 0.2 } }, MaterialType.Glass, true },
        { new WaterMaterial { WaveHeight = 0.1 }, MaterialType.Water, true },
    };

    [Theory]
    [MemberData(nameof(LoadedTypes))]
    public async Task LoadsEachMaterialKindWithItsTypeAndLocksMetallicWhereTheKindHasNone(Material material, MaterialType type, bool metallicLocked)
    {
        _host.CadMaterials.AddMaterial(_host.Document, "M", material);
        using var window = await OpenWindowAsync();

        await SelectAsync(window, "M");

        Assert.Equal(type, window.MaterialEditorModel.Type.ActiveValue);
        Assert.Equal(metallicLocked, window.MaterialEditorModel.ReflectiveProperties.Metallic.IsLocked);
    }

    [Fact]
    public async Task ChangingTheTypeToGlassTurnsOnTransparencyAndTakesTheDiffuseColour()
    {
        _host.CadMaterials.AddMaterial(_host.Document, "Brick", new DefaultMaterial { Albedo = new ColorAlbedoSettings { Color = (ColorSource)new dvec3(0, 0, 1) } });
        using var window = await OpenWindowAsync();
        await SelectAsync(window, "Brick");
        var editor = window.MaterialEditorModel;

        // Switching to Glass turns transparency on and copies the blue diffuse colour into the
        // glass base colour. After saving, the stored material is a GlassMaterial.
        editor.Type.ActiveValue = MaterialType.Glass;

        Assert.True(editor.TransparencyProperties.HasTransparency.ActiveValue);
        Assert.Equal(SKColors.Blue, editor.GlassProperties.BaseColor.ActiveValue);
        await window.SaveAsync();
        Assert.IsType<GlassMaterial>(await MaterialEntryProvider.ExtractMaterialInstance(window.MaterialListModel.MaterialEntries.Single().Id)!.ReadAsync());
    }
}

internal static class ColorTestExtensions
{
    /// <summary>
    /// Scales each 0 to 1 channel to 0 to 255 and rounds, so 1.0 becomes 255 and 0.5 becomes 128
    /// (127.5 rounds to the even 128).
    /// </summary>
    public static SKColor ToSkColor(this dvec3 color) => new((byte)Math.Round(color.x * 255), (byte)Math.Round(color.y * 255), (byte)Math.Round(color.z * 255));
}
