/*
 * Manages panoramas both locally and in the cloud. Synchronous calls add, save and delete locally,
 * while async calls upload, delete remotely, replace an account panorama and load everything. Read
 * and delete events, plus a LoadAllAsync callback, deliver results.
 */
using System;
using System.Threading.Tasks;

namespace Eltador.ViewModels.Panorama;

public interface IPanoramaProvider
{
    bool SupportsCloudModification { get; }

    void Add(PanoramaData panorama);
    void Save(string file, PanoramaData panorama);
    void Delete(string file);

    event EventHandler<PanoramaReadEventArgs> PanoramaRead;
    event EventHandler<PanoramaDeletedEventArgs> PanoramaDeleted;

    bool IsUploaded(PanoramaData panorama);
    bool IsUploadedWithTrial(PanoramaData panorama);

    Task<bool> TrySaveImageToFileAsync(PanoramaData panorama, string saveFile, string panoramaFile);
    string GetViewLink(PanoramaData panorama);
    Task UploadAsync(string file, IProgress<double> progress);
    Task DeleteFromCloudAsync(string file, PanoramaData panorama);
    Task LoadAllAsync(Action<PanoramaReadEventArgs> onPanoramaLoad);
    Task ReplaceAsync(string sourceFilename, Guid targetAccountGuid, IProgress<ByteCountProgress> progress);
}
