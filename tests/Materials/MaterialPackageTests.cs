/*
 * Checks export of a stored CAD material to an exchangeable package and import of a package as a
 * new CAD material. The window's export and import commands must fail with ChaosLicenseException
 * and leave no file, no new material and no busy flag behind. The export test runs the conversion
 * and packing steps itself, and the import test calls the editor model's ImportMaterialAsync
 * directly.
 */
using Eltador.Cad.Materials;
using Eltador.FileFormats.ExchangeableMaterials;
using Eltador.License.Services;
using Eltador.ViewModels.Materials;
using Eltador.ViewModels.Materials.ExchangeableExport;
using Eltador.ViewModels.Materials.Listing;
using Eltador.ViewModels.Renderer;
using GlmSharp;
using SkiaSharp;
using Xunit;

namespace Eltador.ViewModels.Tests.Materials;

/// <summary>Export to and import from exchangeable material packages (the licence stand-in refuses both).</summary>
public sealed class MaterialPackageTests : IDisposable
{
    private readonly MaterialsHost _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// Writes a solid-colour PNG to a temp file and returns its path, so materials can reference
    /// the texture by file path.
    /// </summary>
    private string WritePng(string name, int width, int height, SKColor color)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(color);
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        var path = _host.TempFile(name);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    /// <summary>
    /// Selects the named entry and polls until the editor shows that name and has finished
    /// updating.
    /// </summary>
    private async Task<MaterialEditorWindowViewModel> OpenWindowWithAsync(string name)
    {
        var window = _host.Resolve<MaterialEditorWindowViewModel>();
        await window.MaterialListModel.LoadTask;
        window.MaterialListModel.SelectEntry(window.MaterialListModel.MaterialEntries.Single(e => e.Name == name));
        await MaterialsHost.WaitUntilAsync(() => window.MaterialEditorModel.MaterialName == name && !window.MaterialEditorModel.UpdatingMaterial, "the editor loads " + name);
        return window;
    }

    [Fact]
    public async Task ExportIsRefusedWithoutALicenceAndWritesNoFile()
    {
        _host.CadMaterials.AddMaterial(_host.Document, "Brick", new DefaultMaterial { Albedo = new ColorAlbedoSettings { Color = (ColorSource)new dvec3(1, 0, 0) } });
        using var window = await OpenWindowWithAsync("Brick");
        var file = _host.TempFile("Brick.mpkg");

        // The refused export must not create the target file or leave ExportingMaterial set.
        await Assert.ThrowsAsync<ChaosLicenseException>(() => window.ExportMaterialAsync(file));

        Assert.False(File.Exists(file));
        Assert.False(window.MaterialEditorModel.ExportingMaterial);
    }

    [Fact]
    public async Task ExportsTheStoredMaterialWithItsTextureBehindTheLicenceCheck()
    {
        var png = WritePng("wood.png", 8, 8, SKColors.Brown);
        var cadMaterial = _host.CadMaterials.AddMaterial(_host.Document, "Wood", new DefaultMaterial
        {
            Albedo = new TextureAlbedoSettings { Texture = new ImageTexture { ImageSource = new FilepathTextureSource { Filepath = png } } },
        });

        // What ExportMaterialAsync does after the licence check: convert the stored material, pack it with its texture.
        var exported = _host.Resolve<CadMaterialConverter>().Convert(await cadMaterial.ReadAsync());
        // The exchangeable material is named Wood, and the unpacked package must keep that name.
        var exchangeable = ExchangeableMaterialConverter.ConvertToExchangeableMaterial(exported, "Wood");
        var textures = _host.Resolve<ExchangeableMaterialTextureFilesHelper>().GetMaterialTextures(exchangeable);
        var package = ExchangeableMaterialPacker.PackMaterialPackage(exchangeable, textures);

        // Unpacking round-trips the package: a single texture whose bytes equal the source PNG and
        // whose key matches the diffuse texture's file name.
        var unpacked = ExchangeableMaterialPacker.UnpackMaterialPackage(new MemoryStream(package));
        Assert.Equal("Wood", unpacked.Material.Name);
        var texture = Assert.Single(unpacked.Textures);
        Assert.Equal(File.ReadAllBytes(png), texture.Value);
        Assert.Equal(texture.Key, unpacked.Material.DiffuseTexture!.File);
    }

    [Fact]
    public async Task ImportOfAPackageIsRefusedWithoutALicence()
    {
        var file = _host.TempFile("Oak.mpkg");
        // An empty texture dictionary produces a package that holds only the material.
        File.WriteAllBytes(file, ExchangeableMaterialPacker.PackMaterialPackage(new ExchangeableMaterial { Name = "Oak" }, new Dictionary<string, byte[]>()));
        _host.CadMaterials.AddMaterial(_host.Document, "Brick", new DefaultMaterial());
        using var window = await OpenWindowWithAsync("Brick");

        // The predicate returns true, yet the call still fails with the licence error. Brick stays
        // the document's only material and ImportingMaterial ends false.
        await Assert.ThrowsAsync<ChaosLicenseException>(() => window.TryImportMaterialAsync(file, "Oak", _ => true));

        Assert.Equal(new[] { "Brick" }, (await _host.CadMaterials.GetAllMaterialsAsync(_host.Document)).Select(m => m.Name));
        Assert.False(window.MaterialEditorModel.ImportingMaterial);
    }

    [Fact]
    public async Task ImportsAnExchangeableMaterialAsANewCadMaterialAndLoadsIt()
    {
        var png = WritePng("oak.png", 4, 4, SKColors.Peru);
        _host.CadMaterials.AddMaterial(_host.Document, "Brick", new DefaultMaterial());
        using var window = await OpenWindowWithAsync("Brick");
        // The texture uses absolute coordinates, with 0.5 and 0.25 as the first two diagonal
        // entries of its 3x3 transformation. The editor later reports the texture as 2 wide and 4
        // high.
        var material = new ExchangeableMaterial
        {
            Name = "Oak",
            DiffuseTexture = new ExchangeableMaterialTexture
            {
                File = png, Slot = ExchangeableTextureSlot.Diffuse, CoordinateSystem = ExchangeableCoordinateSystem.Absolute,
                Transformation = new[] { 0.5f, 0, 0, 0, 0.25f, 0, 0, 0, 1 },
            },
            Roughness = 0.7f,
        };

        // Imported under the name Brick 2 rather than the package's Oak. The CAD material, the
        // editor and finally the list all use that name.
        var result = await window.MaterialEditorModel.ImportMaterialAsync(material, "Brick 2");

        Assert.True(result.Succeeded);
        var imported = MaterialEntryProvider.ExtractMaterialInstance(result.MaterialEntryId)!;
        Assert.Equal("Brick 2", imported.Name);
        var stored = Assert.IsType<DefaultMaterial>(await imported.ReadAsync());
        var albedo = Assert.IsAssignableFrom<TextureAlbedoSettings>(stored.Albedo);
        // The stored texture still points at the original PNG path.
        Assert.Equal(png, Assert.IsType<FilepathTextureSource>(((ImageTexture)albedo.Texture!).ImageSource).Filepath);
        Assert.Equal("Brick 2", window.MaterialEditorModel.MaterialName);
        Assert.Equal(png, window.MaterialEditorModel.AlbedoProperties.DiffuseTexture.FilePath);
        Assert.Equal(2.0, window.MaterialEditorModel.AlbedoProperties.DiffuseTexture.Width, 3);
        Assert.Equal(4.0, window.MaterialEditorModel.AlbedoProperties.DiffuseTexture.Height, 3);
        // The list updates asynchronously, so it is polled.
        await MaterialsHost.WaitUntilAsync(() => window.MaterialListModel.MaterialEntries.Any(e => e.Name == "Brick 2"), "the list shows the import");
    }
}
