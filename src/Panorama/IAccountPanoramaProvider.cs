using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Eltador.ViewModels.Panorama;
/// <summary>
/// Panoramas stored in the user's account; check SupportsModification before upload, replace or
/// delete.
/// </summary>
public interface IAccountPanoramaProvider
{
    bool SupportsModification { get; }

    // Panorama data is not passed and added, but it is usually the caller's Panoramas ReadonlyObservableCollection.
    // This function does not change the passed panorama data (which is oftentimes the Panoramas ReadonlyObservableCollection)
    Task<byte[]> GetPanoramaImageAsync(Guid accountViewId);
    /// <summary>
    /// Progress is reported in byte counts.
    /// </summary>
    Task UploadAsync(PanoramaData panorama, IProgress<ByteCountProgress> progress);
    /// <summary>
    /// Updates the given panoramas, keyed by string, to reflect which are uploaded.
    /// </summary>
    Task AdjustForUploadedPanoramasAsync(IDictionary<string, PanoramaData> panoramas);
    /// <summary>
    /// The callback is invoked per read result.
    /// </summary>
    Task DownloadThumbnailsAsync(IDictionary<string, PanoramaData> panoramas, Action<PanoramaReadEventArgs> onFinished);
    Task DeleteAsync(PanoramaData panorama);
    /// <summary>
    /// Replaces the account panorama with the given id; the result may be null.
    /// </summary>
    Task<PanoramaData?> ReplaceAsync(PanoramaData sourcePanoramaData, IProgress<ByteCountProgress> progress, Guid targetId);
}
