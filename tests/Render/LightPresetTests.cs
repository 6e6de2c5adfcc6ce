/*
 * Tests light management's presets on a document with a running rendering session, checking both
 * the in-memory preset list and what is embedded in the document through ICadEmbeddedData.
 * StartAsync opens the document and starts the session before resolving ILightManagement.
 * StoredNames parses every stored preset's JSON and returns its Name fields sorted, so the
 * comparisons ignore storage order.
 */
using Eltador.Cad.Documents;
using Eltador.Cad.EmbeddedData;
using Eltador.ViewModels.LightManagement;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Eltador.ViewModels.Tests.Render;

public sealed class LightPresetTests : IDisposable
{
    private readonly RenderHost _host = new();

    public void Dispose() => _host.Dispose();

    private async Task<(ILightManagement Lights, Cad.Documents.ICadDocument Document)> StartAsync()
    {
        var document = await _host.OpenAsync();
        await _host.StartSessionAsync();
        return (_host.Resolve<ILightManagement>(), document);
    }

    private string[] StoredNames(Cad.Documents.ICadDocument document) =>
        _host.Resolve<ICadEmbeddedData>().LightPresets.GetAllStoredData(document)
            .Select(d => JObject.Parse(d.Data)["Name"]!.Value<string>()!).OrderBy(n => n).ToArray();

    [Fact]
    public async Task KeepsTheFirstPresetInMemoryAndStoresBothWhenASecondIsAdded()
    {
        var (lights, document) = await StartAsync();

        // A lone first preset stays temporary and is not embedded in the document.
        var first = await lights.AddPresetAsync("Day");

        Assert.True(first.IsTemporary);
        Assert.Equal(["Day"], lights.Presets.Select(p => p.Name));
        Assert.Empty(StoredNames(document));

        // Adding a second preset embeds both, and neither is temporary any more.
        await lights.AddPresetAsync("Night");

        Assert.Equal(["Day", "Night"], StoredNames(document));
        Assert.Equal(["Day", "Night"], lights.Presets.Select(p => p.Name).OrderBy(n => n));
        Assert.All(lights.Presets, p => Assert.False(p.IsTemporary));
    }

    [Fact]
    public async Task IgnoresAnUnknownPresetWhenApplying()
    {
        var (lights, _) = await StartAsync();
        var day = await lights.AddPresetAsync("Day");
        lights.ApplyPreset(day.Id);

        // An id that matches no preset leaves the active preset as it was.
        lights.ApplyPreset(Guid.NewGuid());

        Assert.Equal(day.Id, lights.ActivePreset);
    }

    [Fact]
    public async Task StoresALightOverrideInTheActivePresetAndReportsIt()
    {
        var (lights, document) = await StartAsync();
        var day = await lights.AddPresetAsync("Day");
        var lamp = new CadPersistentId(["lamp", "1"]);
        var config = new LightConfig("Lamp", new LightProperties(Intensity: 5));
        OverrideChangedEventArgs? changed = null;
        lights.OverrideChanged += (_, e) => changed = e;

        // With no preset applied, the override has nowhere to go and is refused.
        Assert.False(await lights.TrySetOverrideAsync((lamp, config)));

        lights.ApplyPreset(day.Id);
        Assert.True(await lights.TrySetOverrideAsync((lamp, config)));

        Assert.NotNull(changed);
        Assert.True(lights.TryGetOverride(lamp, out var read));
        Assert.Equal(5f, read.Properties.Intensity);
        // The override lands in the single stored preset, keyed by the light's persistent id, and
        // the preset keeps its name.
        var stored = Assert.Single(_host.Resolve<ICadEmbeddedData>().LightPresets.GetAllStoredData(document));
        var preset = _host.Resolve<IEmbeddedDataSerializer<LightPreset>>().Deserialize(stored.Data);
        Assert.Equal("Day", preset.Name);
        Assert.Equal(config, preset.Payload.Lights[lamp]);
    }

    [Fact]
    public void RefusesAStoredPresetWithoutAName()
    {
        var serializer = new EmbeddedLightPresetsSerializer();

        // The JSON has a version and lights but no Name, and the serializer rejects it.
        Assert.Throws<JsonSerializationException>(() => serializer.Deserialize("{\"LightPreset\":{\"Version\":1,\"Lights\":{}}}"));
    }
}
