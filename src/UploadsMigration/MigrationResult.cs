/*
 * Outcome of migrating one item. Each public constructor records one failed panorama, gallery or
 * standalone, and the shared Succeeded instance records none. Success is true for Succeeded, and
 * also when a constructor is given null.
 */
using Eltador.Panorama.Dto;
using Eltador.ViewModels.Panorama;
using Eltador.WebStandalone.Dto;

namespace Eltador.ViewModels.UploadsMigration;

public sealed class MigrationResult
{
    public static MigrationResult Succeeded { get; } = new();

    public bool Success => FailedPanorama == null && FailedGallery == null && FailedStandalone == null;

    public PanoramaData? FailedPanorama { get; }

    public PanoramaTour? FailedGallery { get; }

    public UserIdentifiedPackageDetails? FailedStandalone { get; }

    public MigrationResult(PanoramaData failedPanorama)
    {
        FailedPanorama = failedPanorama;
    }

    public MigrationResult(PanoramaTour failedGallery)
    {
        FailedGallery = failedGallery;
    }

    public MigrationResult(UserIdentifiedPackageDetails failedStandalone)
    {
        FailedStandalone = failedStandalone;
    }

    private MigrationResult() { }
}
