/*
 * Tests that AssetLoader reads a glTF file built in memory into an asset package and turns it into
 * renderer model data. WriteAsset writes a one-node scene whose mesh has two primitives. They
 * share one position accessor and one index accessor but point at different materials, and all
 * geometry is embedded as a base64 data URI so no second file is needed. The test hands
 * CreateModelData a callback that decides each material's renderer id, then checks that the loader
 * refuses an unsupported extension and a missing file.
 */
using Eltador.Cad.Assets;
using Eltador.ViewModels.Renderer;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Eltador.ViewModels.Tests.Render;

public sealed class AssetLoaderTests : IDisposable
{
    private readonly RenderHost _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>A glTF asset with one triangle drawn twice, with a brick and a glass material.</summary>
    private string WriteAsset()
    {
        // Nine floats of four bytes fill the first 36 bytes with three vertices; four unsigned
        // shorts add 8 more, so the buffer is 44 bytes.
        var bytes = new List<byte>();
        foreach (var f in new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 })
            bytes.AddRange(BitConverter.GetBytes(f));
        foreach (ushort i in new ushort[] { 0, 1, 2, 0 })
            bytes.AddRange(BitConverter.GetBytes(i));
        // The index view covers 6 bytes, that is three two-byte indices, so the fourth index
        // written above lies outside every view and no accessor reads it. The position accessor's
        // min and max match the vertices (0,0,0), (1,0,0) and (0,1,0).
        var gltf = new JObject
        {
            ["asset"] = new JObject { ["version"] = "2.0" },
            ["scene"] = 0,
            ["scenes"] = new JArray(new JObject { ["nodes"] = new JArray(0) }),
            ["nodes"] = new JArray(new JObject { ["mesh"] = 0, ["name"] = "House" }),
            ["meshes"] = new JArray(new JObject
            {
                ["primitives"] = new JArray(
                    new JObject { ["attributes"] = new JObject { ["POSITION"] = 0 }, ["indices"] = 1, ["material"] = 0 },
                    new JObject { ["attributes"] = new JObject { ["POSITION"] = 0 }, ["indices"] = 1, ["material"] = 1 }),
            }),
            ["materials"] = new JArray(
                new JObject { ["name"] = "Brick", ["pbrMetallicRoughness"] = new JObject { ["baseColorFactor"] = new JArray(1, 0, 0, 1) } },
                new JObject { ["name"] = "Glass" }),
            ["buffers"] = new JArray(new JObject { ["byteLength"] = bytes.Count, ["uri"] = "data:application/octet-stream;base64," + Convert.ToBase64String(bytes.ToArray()) }),
            ["bufferViews"] = new JArray(
                new JObject { ["buffer"] = 0, ["byteOffset"] = 0, ["byteLength"] = 36 },
                new JObject { ["buffer"] = 0, ["byteOffset"] = 36, ["byteLength"] = 6 }),
            ["accessors"] = new JArray(
                new JObject { ["bufferView"] = 0, ["componentType"] = 5126, ["count"] = 3, ["type"] = "VEC3", ["min"] = new JArray(0, 0, 0), ["max"] = new JArray(1, 1, 0) },
                new JObject { ["bufferView"] = 1, ["componentType"] = 5123, ["count"] = 3, ["type"] = "SCALAR" }),
        };
        // RenderHost only builds the root path, so the folder is created here before writing.
        Directory.CreateDirectory(_host.Root);
        var path = Path.Combine(_host.Root, "house.gltf");
        File.WriteAllText(path, gltf.ToString());
        return path;
    }

    [Fact]
    public void LoadsAGltfAssetAndGivesEachSubmeshItsRendererMaterial()
    {
        var loader = _host.Resolve<AssetLoader>();
        var assetId = Guid.NewGuid();
        var variantId = Guid.NewGuid();

        var package = loader.LoadAssetPackage(WriteAsset(), variantId, assetId);
        var variant = package.AssetDefinition.Variants.Single().Id;
        var nextId = 7;
        // The callback returns a material id and whether that material already exists: Glass maps
        // to existing id 8 and anything else to new id 7. Only materials reported as not existing
        // come back in newMaterials, so Brick is the single new one, with id 7.
        var (model, newMaterials) = loader.CreateModelData(new AssetModelKey(variant, AssetSourceType.Local, null), package,
            (_, _, name, _) => name.Contains("Glass") ? (8, true) : (nextId, false));

        // Each primitive yields one index collector, so there are two, with material ids 7 and 8.
        Assert.Equal(2, model.IndexCollectors.Count);
        Assert.Equal([7, 8], model.IndexCollectors.Select(c => c.MaterialId).OrderBy(i => i));
        var brick = Assert.Single(newMaterials);
        Assert.Equal(7, brick.Id);
        var obj = Path.Combine(_host.Root, "house.obj");
        File.WriteAllText(obj, "");
        // An empty .obj file is enough, because the loader rejects the extension with
        // NotImplementedException.
        Assert.Throws<NotImplementedException>(() => loader.LoadAssetPackage(obj, variantId, assetId));
        Assert.Throws<FileNotFoundException>(() => loader.LoadAssetPackage(Path.Combine(_host.Root, "missing.gltf"), variantId, assetId));
    }
}
