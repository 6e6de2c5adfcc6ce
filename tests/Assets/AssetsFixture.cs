using Autofac;
using Eltador.EltadorSettings;
using Eltador.EltadorSettings.Setting;
using Eltador.Host;
using Eltador.ViewModels.Tests.Shared;

namespace Eltador.ViewModels.Tests.Assets;

/// <summary>The host's container over a fresh root folder, with a local asset library folder under it.</summary>
public sealed class AssetsHost : TestHost
{
    public AssetsHost()
    {
        LibraryFolder = Path.Combine(RootFolder, "CustomAssets");
        Directory.CreateDirectory(LibraryFolder);
    }

    public string LibraryFolder { get; }

    public string CosmosLibraryFolder => Path.Combine(RootFolder, "Servers", "Cosmos", "Library");

    /// <summary>Opens a document in the CAD stand-in; the first one becomes the active document.</summary>
    public async Task<Eltador.Cad.Documents.ICadDocument> OpenDocumentAsync(string name = "House.dwg") =>
        await Resolve<Eltador.Cad.Documents.CadDocuments>().OpenAsync(Path.Combine(RootFolder, "Documents", name));

    /// <summary>Opens a document and makes the renderer's main scene for it, as the renderer window does.</summary>
    public async Task<EltadorScene> OpenSceneAsync(string name = "House.dwg")
    {
        var document = await OpenDocumentAsync(name);
        return Resolve<EltadorSceneFactory>()(Resolve<Eltador.RendererApi.IEltadorInstance>(), Task.CompletedTask, document);
    }

    /// <summary>Points the setting LocalAssetsDirectory at the library folder, as the user does in the settings.</summary>
    public void UseLocalLibrary() =>
        Resolve<ISettingsDataProvider>().CurrentSettingsData.SetValue<LocalAssetsDirectory, string>(LibraryFolder);

    /// <summary>Writes an asset as the Custom Asset Editor exports it: Name_GUID/GUID.json and GUID.gltf.</summary>
    public string WriteLocalAsset(Guid id, string name, Guid? category = null, string[]? tags = null, int revision = 0, string? description = null)
    {
        var folder = Path.Combine(LibraryFolder, $"{name}_{id}");
        Directory.CreateDirectory(folder);
        var json = Newtonsoft.Json.JsonConvert.SerializeObject(new
        {
            Id = id,
            Revision = revision,
            Name = name,
            Category = category ?? Guid.Empty,
            Tags = tags ?? Array.Empty<string>(),
            Description = description ?? string.Empty,
            PreviewImage = Convert.ToBase64String(Png(8, 4)),
        });
        File.WriteAllText(Path.Combine(folder, $"{id}.json"), json);
        File.WriteAllText(Path.Combine(folder, $"{id}.gltf"), TriangleGltf);
        return folder;
    }

    /// <summary>
    /// Puts a package into the content service replacement's library: package.json, outline.json, a preview
    /// image and, unless <paramref name="withModel"/> is false, the Eltador representation &lt;id&gt;.zip holding &lt;id&gt;.gltf.
    /// </summary>
    public void WriteCosmosPackage(Guid id, string name, uint revision = 1, int previewWidth = 8, int previewHeight = 4,
        string[]? attributes = null, bool withModel = true, Guid[]? variants = null, uint tagId = 7)
    {
        var folder = Path.Combine(CosmosLibraryFolder, id.ToString());
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, Chaos.Cosmos.Client.LocalCosmosClient.ManifestFileName), Newtonsoft.Json.JsonConvert.SerializeObject(
            new Chaos.Cosmos.Client.LocalPackageManifest
            {
                Name = name,
                Revision = revision,
                Previews = ["preview.png"],
                Attributes = (attributes ?? []).ToList(),
                Variants = (variants ?? []).Select(v => v.ToString()).ToList(),
                Tags = [new global::Content.V1Beta2.PackageTag { Id = tagId, Name = $"Tag {tagId}" }],
            }));
        File.WriteAllText(Path.Combine(folder, Chaos.Cosmos.Client.LocalCosmosClient.OutlineFileName),
            """{"Points":[{"x":0,"y":0,"z":0},{"x":1,"y":0,"z":0},{"x":0,"y":1,"z":0}],"TriangleIndices":[0,1,2]}""");
        File.WriteAllBytes(Path.Combine(folder, "preview.png"), Png(previewWidth, previewHeight));
        if (withModel)
        {
            File.Delete(Path.Combine(folder, $"{id}.zip"));
            using var zip = System.IO.Compression.ZipFile.Open(Path.Combine(folder, $"{id}.zip"), System.IO.Compression.ZipArchiveMode.Create);
            using var writer = new StreamWriter(zip.CreateEntry($"{id}.gltf").Open());
            writer.Write(TriangleGltf);
        }
    }

    /// <summary>A glTF 2.0 file with one triangle (buffer as data URI).</summary>
    public static string TriangleGltf
    {
        get
        {
            var bytes = new List<byte>();
            foreach (var f in new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 })
            {
                bytes.AddRange(BitConverter.GetBytes(f));
            }

            foreach (var i in new ushort[] { 0, 1, 2, 0 })
            {
                bytes.AddRange(BitConverter.GetBytes(i));
            }

            var data = Convert.ToBase64String(bytes.ToArray());
            return $$"""
                {"asset":{"version":"2.0"},"scene":0,"scenes":[{"nodes":[0]}],"nodes":[{"mesh":0,"name":"Body"}],
                 "meshes":[{"primitives":[{"attributes":{"POSITION":0},"indices":1}]}],
                 "buffers":[{"byteLength":44,"uri":"data:application/octet-stream;base64,{{data}}"}],
                 "bufferViews":[{"buffer":0,"byteOffset":0,"byteLength":36},{"buffer":0,"byteOffset":36,"byteLength":6}],
                 "accessors":[{"bufferView":0,"componentType":5126,"count":3,"type":"VEC3","min":[0,0,0],"max":[1,1,0]},
                              {"bufferView":1,"componentType":5123,"count":3,"type":"SCALAR"}]}
                """;
        }
    }

    /// <summary>A PNG image of the given size.</summary>
    public static byte[] Png(int width, int height)
    {
        using var bitmap = new SkiaSharp.SKBitmap(width, height);
        bitmap.Erase(SkiaSharp.SKColors.CornflowerBlue);
        using var data = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }
}
