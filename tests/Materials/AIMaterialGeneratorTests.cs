/*
 * Checks the route from a Cosmos package download to a material import. The generator view model
 * listens for downloads, converts the package's .vrmat file and raises MaterialImportRequested.
 * When the package has no material file it raises MaterialImportFailed instead. PublishPackage
 * writes the package into the local server folder, and each test subscribes to its event before
 * StartListening, then triggers the download through ICosmosClient.
 */
using Chaos.Cosmos.Client;
using Eltador.Cad.Materials;
using Eltador.FileFormats.ExchangeableMaterials;
using Eltador.ViewModels.Materials;
using Eltador.ViewModels.Materials.AIMaterialGenerator;
using Eltador.ViewModels.Materials.Listing;
using Newtonsoft.Json;
using SkiaSharp;
using Xunit;

namespace Eltador.ViewModels.Tests.Materials;

public sealed class AIMaterialGeneratorTests : IDisposable
{
    /// <summary>
    /// A fixed package id, so the store path asserted later can be built from it.
    /// </summary>
    private static readonly Guid Rusty = Guid.Parse("7e3f7a10-0000-4000-8000-00000000a001");
    private readonly MaterialsHost _host = new();

    public void Dispose() => _host.Dispose();

    private void PublishPackage(Guid id, bool withMaterial)
    {
        // The library folder for a package is named after its id, under Servers/Cosmos/Library.
        var folder = Path.Combine(_host.RootFolder, "Servers", "Cosmos", "Library", id.ToString());
        Directory.CreateDirectory(Path.Combine(folder, "tex"));
        // The manifest gives the name Rusty and revision 3, and that revision reappears as a
        // folder in the store path where the texture is expected.
        File.WriteAllText(Path.Combine(folder, LocalCosmosClient.ManifestFileName), JsonConvert.SerializeObject(new { Name = "Rusty", Revision = 3 }));
        File.WriteAllBytes(Path.Combine(folder, "tex", "d.png"), MaterialLibraryContent.Png(4, 4, SKColors.Sienna));
        if (withMaterial)
        {
            File.WriteAllText(Path.Combine(folder, "m.vrmat"),
                "<VRayMaterial type=\"Metal\"><Roughness>0.25</Roughness><Texture type=\"Diffuse\" file=\"tex/d.png\" matrix=\"2 0 0 0 2 0 0.5 0 1\"/></VRayMaterial>");
        }
    }

    [Fact]
    public async Task ImportsAGeneratedMaterialWhenItsPackageIsDownloaded()
    {
        PublishPackage(Rusty, withMaterial: true);
        _host.CadMaterials.AddMaterial(_host.Document, "Brick", new DefaultMaterial());
        var generator = _host.Resolve<AIMaterialGeneratorViewModel>();
        // TrySetResult keeps a repeated event from throwing on an already completed source.
        var requested = new TaskCompletionSource<ExchangeableMaterial>();
        generator.MaterialImportRequested += (_, e) => requested.TrySetResult(e.Material);
        generator.StartListening();

        await _host.Resolve<ICosmosClient>().DownloadPackageAsync(Rusty.ToString(), 0, "en-US");
        // WaitAsync limits the wait to five seconds, so a missing event fails the test instead of
        // hanging it.
        var material = await requested.Task.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Equal("Rusty", material.Name);
        Assert.Equal(ExchangeableMaterialType.Metal, material.Type);
        // The texture path points into the downloaded copy under Servers/Cosmos/Store/<id>/3, not
        // into the library folder.
        Assert.Equal(Path.Combine(_host.RootFolder, "Servers", "Cosmos", "Store", Rusty.ToString(), "3", "tex", "d.png"), material.DiffuseTexture!.File);

        // The view hands the requested material to the editor's in-memory import.
        var window = _host.Resolve<MaterialEditorWindowViewModel>();
        await window.MaterialListModel.LoadTask;
        var result = await window.MaterialEditorModel.ImportMaterialAsync(material, material.Name);
        Assert.True(result.Succeeded);
        Assert.Equal("Rusty", MaterialEntryProvider.ExtractMaterialInstance(result.MaterialEntryId)!.Name);
    }

    [Fact]
    public async Task APackageWithoutMaterialFileIsReportedAsFailedImport()
    {
        PublishPackage(Rusty, withMaterial: false);
        var generator = _host.Resolve<AIMaterialGeneratorViewModel>();
        var failed = new TaskCompletionSource();
        generator.MaterialImportFailed += (_, _) => failed.TrySetResult();
        generator.StartListening();

        await _host.Resolve<ICosmosClient>().DownloadPackageAsync(Rusty.ToString(), 0, "en-US");

        await failed.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // Converting the same package directly throws AIMaterialGeneratorException.
        await Assert.ThrowsAsync<AIMaterialGeneratorException>(() => _host.Resolve<IAIMaterialGeneratorConverter>().ConvertMaterialAsync(Rusty, 0, "en-US"));
    }
}
