/*
 * Covers standalone output: exporting a scene through the running renderer and removing its temp
 * folder, bundling user data and the branded caption into an executable, the failure when no
 * renderer runs, and scene data export with a skybox copied beside it.
 */
using Eltador.EltadorSettings;
using Eltador.Renderer;
using Eltador.RendererApi;
using Eltador.Standalone;
using Eltador.ViewModels.Standalone;
using Xunit;

namespace Eltador.ViewModels.Tests.AssetLibrary;

public sealed class StandaloneTests : IDisposable
{
    private readonly AssetLibraryHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public void ExportsAStandaloneThroughTheRendererAndCleansUp()
    {
        // Export goes through the renderer, so the renderer must run first; the test further down
        // shows the failure when it does not.
        _host.Resolve<EltadorInstance>().Start();
        var exporter = _host.Resolve<IStandaloneExporter>();

        exporter.ExportScene("Walk", StandaloneMode.Web);

        Assert.True(File.Exists(Path.Combine(exporter.TargetTempDir, "Walk.html")));
        exporter.Cleanup();
        // Cleanup removes the whole temp folder, not only the exported file.
        Assert.False(Directory.Exists(exporter.TargetTempDir));
    }

    [Fact]
    public void BuildsAWalkthroughExecutableHoldingTheUserDataAndTheCaption()
    {
        var userData = Path.Combine(_host.Root, "Walk");
        Directory.CreateDirectory(Path.Combine(userData, "Views"));
        File.WriteAllText(Path.Combine(userData, "scene.json"), "{}");
        File.WriteAllText(Path.Combine(userData, "Views", "front.bin"), "front");
        var output = Path.Combine(_host.Root, "Out", "Walkthrough.exe");

        // Uncompressed, so the entry paths and the caption appear as plain UTF-8 text in the
        // output bytes.
        _host.Resolve<IStandaloneGenerator>().Generate(output, userData, compressed: false);

        var bundle = System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(output));
        Assert.Contains("Renderer/scene.json", bundle);
        Assert.Contains("Renderer/Views/front.bin", bundle);
        Assert.Contains(_host.Resolve<Eltador.ViewModels.Renderer.IEltadorWindowCaptionManager>().BrandedCaption, bundle);
    }

    [Fact]
    public void ExportingAStandaloneFailsWhileTheRendererIsNotRunning()
    {
        var exporter = _host.Resolve<IStandaloneExporter>();

        var error = Assert.Throws<EltadorRendererException>(() => exporter.ExportScene("Walk", StandaloneMode.Web));

        Assert.Equal(EltadorResult.IncomingMessageFailure, error.Result);
        // Cleanup is expected to succeed even after a failed export.
        exporter.Cleanup();
    }

    [Fact]
    public async Task ExportsTheSceneDataWithItsSkyboxesNextToIt()
    {
        await _host.StartSessionAsync();
        var manager = _host.Resolve<VisualSettingsManager>();
        var sky = Path.Combine(_host.Root, "sky.hdr");
        File.WriteAllText(sky, "hdr");
        var settings = new SettingsData();
        settings.Set(new Eltador.EltadorSettings.Setting.HorizonSource { Value = "[Skybox]" });
        settings.Set(new Eltador.EltadorSettings.Setting.SkyboxFile { Value = sky });
        // A preset whose horizon is the skybox file, made active so that the export has to carry
        // the texture.
        await manager.CreatePresetAsync("Sky", settings);
        await manager.SetActivePresetAsync(manager.AllPresets.Single(p => p.Name == "Sky").Id);
        var output = Path.Combine(_host.Root, "Export", "scene.json");

        await _host.Resolve<SceneDataExporter>().ExportSceneDataAsync(output);

        var relative = _host.Resolve<IHorizonTexturesProvider>().RelativePath;
        // The skybox is copied into the provider's relative folder next to the exported
        // scene.json.
        Assert.Equal("hdr", File.ReadAllText(Path.Combine(_host.Root, "Export", relative, "sky.hdr")));
        var json = System.Text.Json.JsonDocument.Parse(File.ReadAllText(output)).RootElement;
        var view = Assert.Single(json.GetProperty("Views").EnumerateArray());
        Assert.True(view.GetProperty("IsDefault").GetBoolean());
        // The preset JSON stores the relative path; in the raw JSON text each backslash is
        // escaped, hence the doubling.
        Assert.Contains(Path.Combine(relative, "sky.hdr").Replace("\\", "\\\\"), json.GetProperty("VisualSettingsPresets").GetRawText());
    }
}
