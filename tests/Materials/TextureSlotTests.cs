/*
 * Tests the material editor's texture slots against a MaterialsHost, which each test gets fresh
 * through the field initializer and gives up through Dispose, so files written under its Work
 * folder and the added material do not carry over between tests. OpenEditorAsync adds one material
 * named Brick to the host's document, opens the editor window, selects that single entry and waits
 * until editing is enabled. The texture tests then drive the albedo, bump and transparency slots
 * of the editor it returns. WritePng makes real image files of a chosen size and colour for those
 * slots.
 */
using Eltador.Cad.Materials;
using Eltador.ViewModels.Materials;
using Eltador.ViewModels.Materials.Textures;
using SkiaSharp;
using Xunit;

namespace Eltador.ViewModels.Tests.Materials;

public sealed class TextureSlotTests : IDisposable
{
    private readonly MaterialsHost _host = new();

    public void Dispose() => _host.Dispose();

    private string WritePng(string name, int width, int height, SKColor color)
    {
        // Unpremultiplied RGBA keeps the colour's alpha as given, so a colour with alpha 128 gives
        // a PNG with a real alpha channel, which the albedo test depends on.
        using var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
        bitmap.Erase(color);
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        var path = _host.TempFile(name);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    private async Task<MaterialEditorViewModel> OpenEditorAsync()
    {
        // The editor lists the document's materials, so exactly one is added here; Single() below
        // throws if the list holds anything else.
        _host.CadMaterials.AddMaterial(_host.Document, "Brick", new DefaultMaterial { Albedo = new ColorAlbedoSettings { Color = new PerObjectColor() } });
        var window = _host.Resolve<MaterialEditorWindowViewModel>();
        await window.MaterialListModel.LoadTask;
        window.MaterialListModel.SelectEntry(window.MaterialListModel.MaterialEntries.Single());
        // Selecting an entry loads it asynchronously, and the slots are not usable until editing
        // is enabled and no update is running.
        await MaterialsHost.WaitUntilAsync(() => window.MaterialEditorModel.MaterialEditingEnabled && !window.MaterialEditorModel.UpdatingMaterial, "the editor loads");
        return window.MaterialEditorModel;
    }

    [Fact]
    public async Task AssignsATextureWithAlphaToTheAlbedoAndUsesItAsMaskWhenConfirmed()
    {
        var editor = await OpenEditorAsync();
        var png = WritePng("leaf.png", 670, 335, new SKColor(0, 200, 0, 128));
        var albedo = editor.AlbedoProperties.DiffuseTexture;
        int confirmations = 0;

        // The callback takes the place of the user's confirmation prompt. Counting its calls shows
        // it is asked exactly once, and returning true accepts using the alpha as mask.
        await albedo.SetTextureInteractivelyAsync(png, () => { confirmations++; return Task.FromResult(true); });

        Assert.Equal(png, albedo.FilePath);
        Assert.True(albedo.IsEnabled.ActiveValue);
        // The processed image is half the source in each dimension: 670/2 = 335, and 335/2 = 167
        // with the remainder dropped.
        Assert.Equal(335, albedo.ProcessedImage.Width);
        Assert.Equal(167, albedo.ProcessedImage.Height);
        Assert.Equal(1, confirmations);
        Assert.True(editor.TransparencyProperties.MaskTexture.IsBackedByAlbedo);
        Assert.True(editor.HasUnsavedChanges);

        albedo.RemoveTextureCommand.Execute(null);

        Assert.Null(albedo.FilePath);
        Assert.False(albedo.IsEnabled.ActiveValue);
    }

    [Fact]
    public async Task AssignsAGrayscaleBumpMapAndSavesItAsBumpHeight()
    {
        var editor = await OpenEditorAsync();
        var png = WritePng("bump.png", 64, 64, new SKColor(128, 128, 128));

        // Returning false declines the prompt, yet the grayscale picture still lands in the bump
        // slot.
        await editor.BumpProperties.BumpTexture.SetTextureInteractivelyAsync(png, () => Task.FromResult(false));
        await editor.SaveAsync();

        // Assigning the bump texture set the amount to 3.0 without the test setting it. The stored
        // material is then read back to show that the save wrote both that amount and the file
        // path.
        Assert.Equal(3.0, editor.BumpProperties.BumpAmount.ActiveValue);
        var stored = (DefaultMaterial)await _host.CadMaterials.GetAllMaterialsAsync(_host.Document).ContinueWith(t => t.Result.Single(m => m.Name == "Brick").ReadAsync()).Unwrap();
        var height = Assert.IsType<BumpHeightSettings>(stored.Height);
        Assert.Equal(3.0, height.Amount);
        Assert.Equal(png, ((FilepathTextureSource)height.BumpTexture!.ImageSource!).Filepath);
    }

    [Fact]
    public async Task AMissingPictureShowsTheRenderersPlaceholderInTheSlot()
    {
        var editor = await OpenEditorAsync();
        var missing = _host.TempFile("gone.png");
        var albedo = editor.AlbedoProperties.DiffuseTexture;

        // Only the path was made and the file never written, yet the slot takes the path and
        // enables itself.
        await albedo.SetTextureInteractivelyAsync(missing, () => Task.FromResult(false));

        Assert.Equal(missing, albedo.FilePath);
        Assert.True(albedo.IsEnabled.ActiveValue);
        Assert.NotNull(albedo.ProcessedImage);
    }

    [Theory]
    [InlineData("a.xyz", false, FileNameErrorStatus.UnsupportedFormat)]
    [InlineData("wood.png", true, FileNameErrorStatus.None)]
    public void ValidatesTheTextureFileType(string file, bool valid, FileNameErrorStatus status)
    {
        // Validation works on the name alone, since neither file exists. The reported name drops
        // the extension, so a.xyz gives a.
        var result = _host.Resolve<ITextureSlotFileValidator>().Validate(file);

        Assert.Equal(valid, result.IsValid);
        Assert.Equal(status, result.FileNameErrorStatus);
        Assert.Equal(Path.GetFileNameWithoutExtension(file), result.Filename);
    }
}
