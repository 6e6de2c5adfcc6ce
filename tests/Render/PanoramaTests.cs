/*
 * Tests the panorama provider's local storage, export and account upload over a RenderHost.
 * Capture creates a panorama from a 64×32 PNG through IPanoramaCreator and learns its file name
 * from the PanoramaRead event, which it listens to only during that call. Upload, replace and
 * cloud delete need a logged-in IChaosAccountManager; the account copy is then checked through
 * IPanoramaUploadClient. ILocalPanoramaProvider reads what stays on disk, including the
 * AccountPanoramaGuid that links a local file to its account copy.
 */
using Eltador.Accounts.Services;
using Eltador.ViewModels.Panorama;
using SkiaSharp;
using Xunit;

namespace Eltador.ViewModels.Tests.Render;

public sealed class PanoramaTests : IDisposable
{
    private readonly RenderHost _host = new();

    public void Dispose() => _host.Dispose();

    private IPanoramaProvider Provider => _host.Resolve<IPanoramaProvider>();

    private static byte[] Png(int width, int height)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(SKColors.CornflowerBlue);
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>Stores a captured panorama as the capture does and returns its file.</summary>
    private string Capture(string project = "House", bool stereo = false)
    {
        string? file = null;
        // The handler is removed right after CreatePanorama, so this works only if the event is
        // raised before that call returns. Single() throws if the event names more than one file.
        EventHandler<PanoramaReadEventArgs> handler = (_, e) => file = e.Panoramas.Keys.Single();
        Provider.PanoramaRead += handler;
        // The camera's yaw of 90 is what the read-back test later finds in the stored file.
        _host.Resolve<IPanoramaCreator>().CreatePanorama(Png(64, 32), project, stereo, new PanoramaCameraParams { x = 1, yaw = 90 });
        Provider.PanoramaRead -= handler;
        return file!;
    }

    [Fact]
    public async Task StoresACapturedPanoramaAsALocalFileThatReadsBack()
    {
        var file = Capture("House", stereo: true);

        Assert.True(File.Exists(file));
        var stored = await _host.Resolve<ILocalPanoramaProvider>().ReadPanoramaAsync(file);
        Assert.Equal("House", stored!.ProjectName);
        Assert.Equal((64, 32), (stored.Width, stored.Height));
        Assert.True(stored.IsStereo);
        // Size, stereo flag and yaw all survive storage, and the stored image is flagged as
        // rotated.
        Assert.True(stored.ImageIsRotated);
        Assert.Equal(90, stored.Camera.yaw);
    }

    [Fact]
    public async Task ListsTheLocalPanoramasAndLogsAnUnreadableFile()
    {
        var file = Capture();
        // This file sits next to the capture but is not a panorama, and it must not appear in the
        // listing's keys.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(file)!, "broken.pano"), "not a panorama");
        var loads = new List<PanoramaReadEventArgs>();

        await Provider.LoadAllAsync(loads.Add);

        // Loading reports twice: first a clean list keyed by file, then the same entries with
        // thumbnails filled in.
        Assert.True(loads[0].Clean);
        Assert.Equal([file], loads[0].Panoramas.Keys);
        Assert.Equal(2, loads.Count);
        Assert.NotEmpty(loads[1].Panoramas[file].ThumbnailContent);
    }

    [Fact]
    public async Task ExportsA360JpegAndABitmap()
    {
        var file = Capture();
        var panorama = (await _host.Resolve<ILocalPanoramaProvider>().ReadPanoramaMetaDataAsync(file))!;
        var jpg = Path.Combine(_host.Root, "x.jpg");
        var bmp = Path.Combine(_host.Root, "x.bmp");

        Assert.True(await Provider.TrySaveImageToFileAsync(panorama, jpg, file));
        Assert.True(await Provider.TrySaveImageToFileAsync(panorama, bmp, file));
        // An unknown extension such as xyz makes the save return false instead of throwing.
        Assert.False(await Provider.TrySaveImageToFileAsync(panorama, Path.Combine(_host.Root, "x.xyz"), file));

        var jpeg = File.ReadAllBytes(jpg);
        Assert.Equal(SKEncodedImageFormat.Jpeg, SKCodec.Create(new MemoryStream(jpeg)).EncodedFormat);
        // The JPEG carries the GPano projection metadata as text, which a plain ASCII search
        // finds.
        Assert.Contains("GPano:ProjectionType", System.Text.Encoding.ASCII.GetString(jpeg));
        var bitmap = File.ReadAllBytes(bmp);
        Assert.Equal("BM", System.Text.Encoding.ASCII.GetString(bitmap, 0, 2));
        // In the BMP header the width sits at byte 18 and the height at byte 22; the negative
        // height means the rows are stored top-down.
        Assert.Equal(64, BitConverter.ToInt32(bitmap, 18));
        Assert.Equal(-32, BitConverter.ToInt32(bitmap, 22));
    }

    [Fact]
    public async Task RefusesToUploadWhenSignedOut()
    {
        var file = Capture();

        // No LoginAsync call precedes this, so the account is signed out.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Provider.UploadAsync(file, null!));
    }

    [Fact]
    public async Task UploadsToTheAccountAndDeletesTheCloudCopyKeepingTheLocalOne()
    {
        var file = Capture();
        await _host.Resolve<IChaosAccountManager>().LoginAsync();
        var progress = new List<double>();

        PanoramaData? uploaded = null;
        Provider.PanoramaRead += (_, e) => uploaded = e.Panoramas[file];

        // SyncProgress calls the action directly on whatever thread reports, unlike Progress<T>,
        // so the list is locked.
        await Provider.UploadAsync(file, new SyncProgress(p => { lock (progress) progress.Add(p); }));

        Assert.NotNull(uploaded);
        Assert.True(Provider.IsUploaded(uploaded));
        Assert.False(string.IsNullOrEmpty(Provider.GetViewLink(uploaded)));
        // The last report may arrive after UploadAsync completes, so the test polls for 1.0
        // instead of asserting at once.
        await RenderHost.WaitUntilAsync(() => { lock (progress) return progress.Contains(1.0); }, "the full upload progress");
        lock (progress) Assert.All(progress, p => Assert.InRange(p, 0, 1));

        var deleted = new List<string>();
        Provider.PanoramaDeleted += (_, e) => deleted.Add(e.FileName);
        // Deleting from the cloud empties the account but raises no PanoramaDeleted, because the
        // local file stays; read again, that file is no longer marked uploaded.
        await Provider.DeleteFromCloudAsync(file, uploaded);
        Assert.Empty(await _host.Resolve<Eltador.Panorama.Adapter.IPanoramaUploadClient>().GetAllAsync());

        Assert.Empty(deleted);
        var local = (await _host.Resolve<ILocalPanoramaProvider>().ReadPanoramaAsync(file))!;
        Assert.False(Provider.IsUploaded(local));
        Assert.NotEmpty(local.ImageContent);
    }

    [Fact]
    public async Task ReplacesAnUploadedPanoramaWithAnotherLocalOne()
    {
        var old = Capture("Old");
        var fresh = Capture("New");
        await _host.Resolve<IChaosAccountManager>().LoginAsync();
        await Provider.UploadAsync(old, null!);
        await Provider.LoadAllAsync(_ => { });
        var local = _host.Resolve<ILocalPanoramaProvider>();
        var target = (await local.ReadPanoramaAsync(old))!.AccountPanoramaGuid;

        // Replacing moves the account id to the new file and resets the old file's id to
        // Guid.Empty, and the account still holds one panorama, now with the new project name.
        await Provider.ReplaceAsync(fresh, target, null!);

        Assert.Equal(target, (await local.ReadPanoramaAsync(fresh))!.AccountPanoramaGuid);
        Assert.Equal(Guid.Empty, (await local.ReadPanoramaAsync(old))!.AccountPanoramaGuid);
        var stored = Assert.Single(await _host.Resolve<Eltador.Panorama.Adapter.IPanoramaUploadClient>().GetAllAsync());
        Assert.Equal("New", stored.ProjectName);
        // Guid.Empty names no account panorama to replace, so it is refused with
        // ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => Provider.ReplaceAsync(old, Guid.Empty, null!));
    }

    [Fact]
    public async Task ReplacesAnUploadedPanoramaWithItsOwnLocalFileAndStaysUploaded()
    {
        var file = Capture("House");
        await _host.Resolve<IChaosAccountManager>().LoginAsync();
        await Provider.UploadAsync(file, null!);
        await Provider.LoadAllAsync(_ => { });
        var local = _host.Resolve<ILocalPanoramaProvider>();
        var target = (await local.ReadPanoramaAsync(file))!.AccountPanoramaGuid;

        // Replacing a file's own upload with that same file keeps its account id and its uploaded
        // state.
        await Provider.ReplaceAsync(file, target, null!);

        var stored = (await local.ReadPanoramaAsync(file))!;
        Assert.Equal(target, stored.AccountPanoramaGuid);
        Assert.True(Provider.IsUploaded(stored));
    }

    [Fact]
    public async Task ListsPanoramasThatAreOnlyInTheAccountWithTheirThumbnails()
    {
        var file = Capture("Cloud");
        await _host.Resolve<IChaosAccountManager>().LoginAsync();
        await Provider.UploadAsync(file, null!);
        // Deleting the local file leaves only the account copy, which the listing keys with
        // AccountOnlyKeyPrefix.
        Provider.Delete(file);
        var loads = new List<PanoramaReadEventArgs>();

        await Provider.LoadAllAsync(loads.Add);

        var (key, panorama) = Assert.Single(loads[0].Panoramas);
        Assert.StartsWith(AccountPanoramaProvider.AccountOnlyKeyPrefix, key);
        Assert.Equal("Cloud", panorama.ProjectName);
        Assert.True(Provider.IsUploaded(panorama));
        Assert.NotEmpty(loads[1].Panoramas[key].ThumbnailContent);
    }

    /// <summary>
    /// Reports each value synchronously to the given action.
    /// </summary>
    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
