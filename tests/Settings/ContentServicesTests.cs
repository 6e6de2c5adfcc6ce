/*
 * Checks the content services resolved from the test container. These are the image loader, which
 * reads and converts files, the video-texture handler, which validates files and writes
 * thumbnails, and the manager that flags content as new from a dated index on disk. Every test
 * writes its inputs under RootFolder. The new-content test reads back through a second manager to
 * show that the index persists on disk.
 */
using Eltador.Content;
using Newtonsoft.Json;
using SkiaSharp;
using Eltador.ViewModels.Tests.Shared;
using Xunit;

namespace Eltador.ViewModels.Tests.Settings;

// The thumbnails go to the process-wide temp folder, which every container's directories reset.
[Collection(RendererUpdatesCollection.Name)]
public class ContentServicesTests : ContainerTestBase
{
    private string WritePng(string name, int width, int height)
    {
        // Writes a blank bitmap of the given size as a PNG at quality 100 under RootFolder and
        // returns the path, so a test gets a decodable image with known dimensions.
        var path = Path.Combine(RootFolder, name);
        using var bitmap = new SKBitmap(width, height);
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    [Fact]
    public void LoadsImagesAndConvertsThemToPng()
    {
        var loader = Resolve<IImageLoader>();
        var png = WritePng("wood.png", 12, 7);
        // The .TGA copy holds PNG bytes, yet the test expects IsImageFormatUnsupported to be true
        // for it while LoadImage still reads its height of 7.
        var tga = Path.Combine(RootFolder, "wood.TGA");
        File.Copy(png, tga);

        Assert.True(loader.TryLoadImage(png, out var image));
        Assert.Equal(12, image.Width);
        Assert.True(loader.IsImageFormatUnsupported(tga));
        Assert.Equal(7, loader.LoadImage(tga).Height);

        // The converted file is named wood.png, its bytes match the returned data, and decoding it
        // gives the source width of 12.
        var (file, data) = loader.ConvertToPng(tga);
        Assert.Equal("wood.png", Path.GetFileName(file));
        Assert.Equal(data, File.ReadAllBytes(file));
        Assert.Equal(12, SKBitmap.Decode(file).Width);
    }

    [Fact]
    public void AnUnreadableImageIsNotLoaded()
    {
        var broken = Path.Combine(RootFolder, "broken.png");
        // Text in a .png file can't be decoded, so TryLoadImage is expected to return false rather
        // than throw.
        File.WriteAllText(broken, "not an image");

        Assert.False(Resolve<IImageLoader>().TryLoadImage(broken, out _));
    }

    [Fact]
    public void ValidatesVideoTexturesAndMakesThumbnails()
    {
        var handler = Resolve<IVideoTextureHandler>();
        // The thumbnail goes to the shared temp folder under the video's name, so the name is unique.
        var name = "clip-" + Guid.NewGuid().ToString("N");
        var video = Path.Combine(RootFolder, name + ".mp4");
        // A single byte is enough for the .mp4 to pass validation, while the empty .txt with the
        // same stem fails it.
        File.WriteAllBytes(video, [0]);
        var text = Path.Combine(RootFolder, name + ".txt");
        File.WriteAllText(text, "");

        Assert.True(handler.ValidateVideoTexture(video));
        Assert.False(handler.ValidateVideoTexture(text));
        Assert.True(handler.TryGenerateVideoThumbnail(video, out var thumbnail));
        Assert.EndsWith(name + "_thumbnail.jpg", thumbnail);
        Assert.True(File.Exists(thumbnail));
        // For the rejected file the out thumbnail path is null.
        Assert.False(handler.TryGenerateVideoThumbnail(text, out var none));
        Assert.Null(none);
    }

    [Fact]
    public void MarksContentAsNewForSevenDays()
    {
        var index = Path.Combine(RootFolder, "App", "LocalUserData", "assetVariantDates.json");
        Directory.CreateDirectory(Path.GetDirectoryName(index)!);
        var old = Guid.NewGuid();
        var recent = Guid.NewGuid();
        // old is dated seven days back and recent six, so with the seven-day window only recent is
        // still new.
        File.WriteAllText(index, JsonConvert.SerializeObject(new Dictionary<Guid, DateTime>
        {
            [old] = DateTime.Today.AddDays(-7),
            [recent] = DateTime.Today.AddDays(-6),
        }));
        var added = Guid.NewGuid();

        // old is already in the index and keeps its date, while added is unknown and gets today's
        // date, which makes it new.
        Resolve<INewContentItemManager>().RegisterNewItems(ContentType.Mesh, [old, added]);

        // Another manager reads the index written by the first.
        var manager = new NewContentItemManager(Resolve<IApplicationDirectories>(), Resolve<Eltador.Materials.Library.MaterialEnvironment>(),
            Resolve<Eltador.FileSystem.IFileSystemProvider>(), Resolve<Microsoft.Extensions.Logging.ILogger>());
        Assert.Equal(new[] { recent, added }.Order(), manager.GetNewItems(ContentType.Mesh).Order());
        Assert.False(manager.IsNew(ContentType.Mesh, old));
    }

    [Fact]
    public void NothingIsNewOnAFreshInstall()
    {
        var manager = Resolve<INewContentItemManager>();
        var id = Guid.NewGuid();

        // With no index on disk, the first registration only records a baseline, so id is not new.
        // The second call then marks only the unseen id, and id stays not new.
        manager.RegisterNewItems(ContentType.Material, [id]);

        Assert.False(manager.IsNew(ContentType.Material, id));
        manager.RegisterNewItems(ContentType.Material, [Guid.NewGuid(), id]);
        Assert.Single(manager.GetNewItems(ContentType.Material));
    }
}
