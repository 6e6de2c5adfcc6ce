/*
 * Packs a finished panorama image and its settings into a PanoramaData record stamped with the
 * current UTC time, then hands it to the injected panorama provider's Add.
 */
using System;
using Eltador.Panorama.Adapter;

namespace Eltador.ViewModels.Panorama;

public class PanoramaCreator : IPanoramaCreator
{
    private readonly IPanoramaProvider _panoramaProvider;

    public PanoramaCreator(IPanoramaProvider panoramaProvider)
    {
        _panoramaProvider = panoramaProvider;
    }

    public void CreatePanorama(byte[] panoramaImage, string projectName, bool isStereo, PanoramaCameraParams camera)
    {
        // ImageIsRotated is set to true for every record made here; width, height, thumbnail and
        // links keep their default values.
        var panoramaData = new PanoramaData
        {
            TimeOfCreation = DateTime.UtcNow,
            ImageContent = panoramaImage,
            ProjectName = projectName,
            IsStereo = isStereo,
            Camera = camera,
            ImageIsRotated = true
        };

        _panoramaProvider.Add(panoramaData);
    }
}
