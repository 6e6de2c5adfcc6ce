/*
 * Creates a panorama from image bytes, a project name, a stereo flag and camera parameters.
 */
namespace Eltador.ViewModels.Panorama;

public interface IPanoramaCreator
{
    void CreatePanorama(byte[] panoramaImage, string projectName, bool isStereo, PanoramaCameraParams camera);
}
