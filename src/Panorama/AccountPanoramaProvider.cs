using Eltador.Panorama.Adapter;

namespace Eltador.ViewModels.Panorama;

/// <summary>
/// The panoramas of the signed-in account, on the panorama upload service: upload, replace, delete, images and
/// thumbnails, and the account state (id, link, trial flag) of the local panoramas.
/// </summary>
public sealed class AccountPanoramaProvider : IAccountPanoramaProvider
{
    /// <summary>Key prefix of panoramas that exist only in the account (no local file).</summary>
    public const string AccountOnlyKeyPrefix = "account:";

    private readonly IPanoramaUploadClient _client;

    public AccountPanoramaProvider(IPanoramaUploadClient client)
    {
        _client = client;
    }

    public bool SupportsModification => true;

    public Task<byte[]> GetPanoramaImageAsync(Guid accountViewId) => _client.GetImageAsync(accountViewId);

    public async Task UploadAsync(PanoramaData panorama, IProgress<ByteCountProgress> progress)
    {
        ArgumentNullException.ThrowIfNull(panorama);
        var uploaded = await _client.UploadAsync(ToUpload(panorama), progress).ConfigureAwait(false);
        ApplyAccountState(panorama, uploaded);
    }

    /// <summary>
    /// Local panoramas get the account's link and trial flag, or lose their account id when the account no longer has
    /// them; panoramas only in the account are added under an "account:" key.
    /// </summary>
    public async Task AdjustForUploadedPanoramasAsync(IDictionary<string, PanoramaData> panoramas)
    {
        var uploaded = await _client.GetAllAsync().ConfigureAwait(false);
        var byId = uploaded.ToDictionary(p => p.Id);

        foreach (var panorama in panoramas.Values)
        {
            if (panorama.AccountPanoramaGuid == default)
                continue;
            if (byId.Remove(panorama.AccountPanoramaGuid, out var accountPanorama))
                ApplyAccountState(panorama, accountPanorama);
            else
                ClearAccountState(panorama);
        }

        foreach (var accountPanorama in byId.Values)
        {
            var panorama = new PanoramaData
            {
                ProjectName = accountPanorama.ProjectName,
                TimeOfCreation = accountPanorama.TimeOfCreation,
                IsStereo = accountPanorama.IsStereo,
                Width = accountPanorama.Width,
                Height = accountPanorama.Height,
                ImageIsRotated = true,
            };
            ApplyAccountState(panorama, accountPanorama);
            panoramas[AccountOnlyKeyPrefix + accountPanorama.Id] = panorama;
        }
    }

    public async Task DownloadThumbnailsAsync(IDictionary<string, PanoramaData> panoramas, Action<PanoramaReadEventArgs> onFinished)
    {
        foreach (var (key, panorama) in panoramas.ToList())
        {
            if (panorama.AccountPanoramaGuid == default)
                continue;
            panorama.ThumbnailContent = await _client.GetThumbnailAsync(panorama.AccountPanoramaGuid).ConfigureAwait(false);
            onFinished(new PanoramaReadEventArgs(key, panorama));
        }
    }

    /// <summary>Deletes the account copy; the passed panorama keeps only its local state.</summary>
    public async Task DeleteAsync(PanoramaData panorama)
    {
        ArgumentNullException.ThrowIfNull(panorama);
        if (panorama.AccountPanoramaGuid == default)
            return;
        await _client.DeleteAsync(panorama.AccountPanoramaGuid).ConfigureAwait(false);
        ClearAccountState(panorama);
    }

    public async Task<PanoramaData?> ReplaceAsync(PanoramaData sourcePanoramaData, IProgress<ByteCountProgress> progress, Guid targetId)
    {
        ArgumentNullException.ThrowIfNull(sourcePanoramaData);
        var replaced = await _client.ReplaceAsync(targetId, ToUpload(sourcePanoramaData), progress).ConfigureAwait(false);
        var result = sourcePanoramaData.Clone();
        ApplyAccountState(result, replaced);
        return result;
    }

    private static PanoramaUpload ToUpload(PanoramaData panorama) => new()
    {
        ProjectName = panorama.ProjectName,
        TimeOfCreation = panorama.TimeOfCreation,
        IsStereo = panorama.IsStereo,
        Width = panorama.Width,
        Height = panorama.Height,
        Image = panorama.ImageContent ?? throw new InvalidOperationException("The panorama has no image to upload."),
        Thumbnail = panorama.ThumbnailContent,
    };

    private static void ApplyAccountState(PanoramaData panorama, AccountPanorama accountPanorama)
    {
        panorama.AccountPanoramaGuid = accountPanorama.Id;
        panorama.AccountViewLink = accountPanorama.ViewLink;
        panorama.AccountPanoramaUploadedWithTrial = accountPanorama.UploadedWithTrial;
    }

    private static void ClearAccountState(PanoramaData panorama)
    {
        panorama.AccountPanoramaGuid = default;
        panorama.AccountViewLink = null;
        panorama.AccountPanoramaUploadedWithTrial = false;
    }
}
