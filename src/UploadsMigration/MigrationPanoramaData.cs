/*
 * A panorama's file name and data; it counts as legacy online when the data has a view link.
 */
using Eltador.ViewModels.Panorama;

namespace Eltador.ViewModels.UploadsMigration;

public sealed class MigrationPanoramaData
{
    public string Filename { get; init; }
    
    public PanoramaData Data { get; init; }

    public bool IsLegacyOnlinePanorama => Data.ViewLink != null;
}
