// Replacement for the maker's panorama upload service client (namespace Eltador.Panorama.Adapter): uploaded panoramas are stored in a folder (image, thumbnail and panoramas.json); what is uploaded is listed back, downloaded, replaced and deleted.
using Newtonsoft.Json;

namespace Eltador.Panorama.Adapter;

/// <summary>A panorama to upload.</summary>
public sealed class PanoramaUpload
{
    public string? ProjectName { get; init; }
    /// <summary>UTC.</summary>
    public DateTime TimeOfCreation { get; init; }
    public bool IsStereo { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public bool UploadedWithTrial { get; init; }
    public byte[] Image { get; init; } = Array.Empty<byte>();
    public byte[]? Thumbnail { get; init; }
}

/// <summary>A panorama stored in the account.</summary>
public sealed class AccountPanorama
{
    public Guid Id { get; init; }
    public string? ProjectName { get; set; }
    /// <summary>UTC.</summary>
    public DateTime TimeOfCreation { get; set; }
    public bool IsStereo { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public bool UploadedWithTrial { get; set; }
    public string ViewLink { get; init; } = string.Empty;
}

public interface IPanoramaUploadClient
{
    Task<AccountPanorama> UploadAsync(PanoramaUpload upload, IProgress<ByteCountProgress>? progress, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AccountPanorama>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<byte[]> GetImageAsync(Guid id, CancellationToken cancellationToken = default);
    /// <summary>Null when the panorama was uploaded without a thumbnail.</summary>
    Task<byte[]?> GetThumbnailAsync(Guid id, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
    /// <summary>Puts a new upload in place of the stored panorama <paramref name="targetId"/>, which keeps its id and link.</summary>
    Task<AccountPanorama> ReplaceAsync(Guid targetId, PanoramaUpload upload, IProgress<ByteCountProgress>? progress, CancellationToken cancellationToken = default);
}

/// <summary>Keeps the uploaded panoramas in a folder; a panorama's view link is its image file.</summary>
public sealed class FolderPanoramaUploadClient : IPanoramaUploadClient
{
    private const string IndexFileName = "panoramas.json";
    private readonly string _folder;
    private readonly SemaphoreSlim _lock = new(1, 1);

    public FolderPanoramaUploadClient(string folder) => _folder = folder;

    public async Task<AccountPanorama> UploadAsync(PanoramaUpload upload, IProgress<ByteCountProgress>? progress, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var id = Guid.NewGuid();
            await WriteFilesAsync(id, upload, progress, cancellationToken).ConfigureAwait(false);
            var panorama = new AccountPanorama { Id = id, ViewLink = new Uri(Path.GetFullPath(ImagePath(id))).AbsoluteUri };
            Apply(panorama, upload);
            var index = ReadIndex();
            index.Add(panorama);
            WriteIndex(index);
            return panorama;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<IReadOnlyList<AccountPanorama>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return ReadIndex();
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<byte[]> GetImageAsync(Guid id, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(ImagePath(id)))
            throw new KeyNotFoundException($"No panorama {id}.");
        return await File.ReadAllBytesAsync(ImagePath(id), cancellationToken).ConfigureAwait(false);
    }

    public async Task<byte[]?> GetThumbnailAsync(Guid id, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(ImagePath(id)))
            throw new KeyNotFoundException($"No panorama {id}.");
        return File.Exists(ThumbnailPath(id)) ? await File.ReadAllBytesAsync(ThumbnailPath(id), cancellationToken).ConfigureAwait(false) : null;
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var index = ReadIndex();
            if (index.RemoveAll(p => p.Id == id) == 0)
                throw new KeyNotFoundException($"No panorama {id}.");
            WriteIndex(index);
            File.Delete(ImagePath(id));
            File.Delete(ThumbnailPath(id));
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<AccountPanorama> ReplaceAsync(Guid targetId, PanoramaUpload upload, IProgress<ByteCountProgress>? progress, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var index = ReadIndex();
            var target = index.FirstOrDefault(p => p.Id == targetId) ?? throw new KeyNotFoundException($"No panorama {targetId}.");
            File.Delete(ThumbnailPath(targetId));
            await WriteFilesAsync(targetId, upload, progress, cancellationToken).ConfigureAwait(false);
            Apply(target, upload);
            WriteIndex(index);
            return target;
        }
        finally
        {
            _lock.Release();
        }
    }

    private static void Apply(AccountPanorama panorama, PanoramaUpload upload)
    {
        panorama.ProjectName = upload.ProjectName;
        panorama.TimeOfCreation = upload.TimeOfCreation;
        panorama.IsStereo = upload.IsStereo;
        panorama.Width = upload.Width;
        panorama.Height = upload.Height;
        panorama.UploadedWithTrial = upload.UploadedWithTrial;
    }

    private async Task WriteFilesAsync(Guid id, PanoramaUpload upload, IProgress<ByteCountProgress>? progress, CancellationToken cancellationToken)
    {
        if (upload.Image.Length == 0)
            throw new ArgumentException("A panorama needs an image.", nameof(upload));
        Directory.CreateDirectory(_folder);
        long total = upload.Image.Length + (upload.Thumbnail?.Length ?? 0);
        progress?.Report(new ByteCountProgress(0, total));
        await File.WriteAllBytesAsync(ImagePath(id), upload.Image, cancellationToken).ConfigureAwait(false);
        progress?.Report(new ByteCountProgress(upload.Image.Length, total));
        if (upload.Thumbnail != null)
        {
            await File.WriteAllBytesAsync(ThumbnailPath(id), upload.Thumbnail, cancellationToken).ConfigureAwait(false);
            progress?.Report(new ByteCountProgress(total, total));
        }
    }

    private string ImagePath(Guid id) => Path.Combine(_folder, id.ToString("N") + ".jpg");

    private string ThumbnailPath(Guid id) => Path.Combine(_folder, id.ToString("N") + ".thumb.jpg");

    private List<AccountPanorama> ReadIndex()
    {
        var path = Path.Combine(_folder, IndexFileName);
        return File.Exists(path) ? JsonConvert.DeserializeObject<List<AccountPanorama>>(File.ReadAllText(path)) ?? new() : new();
    }

    private void WriteIndex(List<AccountPanorama> index)
    {
        Directory.CreateDirectory(_folder);
        File.WriteAllText(Path.Combine(_folder, IndexFileName), JsonConvert.SerializeObject(index, Formatting.Indented));
    }
}
