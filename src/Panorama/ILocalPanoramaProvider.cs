using System.Collections.Generic;
using System.Threading.Tasks;

namespace Eltador.ViewModels.Panorama;

public interface ILocalPanoramaProvider
{
    /*
     * WARNING: ALl FILE PATHS USED INSIDE ARE FULL PATHS
     * FILE PATHS IN PANORAMAS AND ELSEWHERE ARE, INSTEAD, RELATIVE AND STORED IN THE ELTADOR PROJECT
     */
    ICollection<string> GetPanoramaFiles();
    /// <summary>
    /// Returns null when the file cannot be read as a panorama.
    /// </summary>
    Task<PanoramaData?> ReadPanoramaAsync(string panoramaFile);
    // read without image data
    Task<PanoramaData?> ReadPanoramaMetaDataAsync(string panoramaFile);
    /// <summary>
    /// Reads only the thumbnail bytes.
    /// </summary>
    Task<byte[]> ReadPanoramaThumbnailAsync(string panoramaFile);
    Task<byte[]> ReadPanoramaImageAsync(string panoramaFile);

    void Save(string file, PanoramaData panorama);
    void Delete(string file);
    /// <summary>
    /// Stores a new panorama and returns its file path.
    /// </summary>
    string Add(PanoramaData panorama);
    bool PanoramaExists(string file);
}
