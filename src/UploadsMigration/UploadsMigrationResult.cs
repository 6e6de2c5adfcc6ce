/*
 * Collects migration failures, keeping failed panoramas, galleries and standalones in separate
 * sequences.
 */
using Eltador.Panorama.Dto;
using Eltador.ViewModels.Panorama;
using Eltador.WebStandalone.Dto;

namespace Eltador.ViewModels.UploadsMigration;

public record UploadsMigrationResult(
    IEnumerable<PanoramaData> FailedPanoramas, IEnumerable<PanoramaTour> FailedGalleries, IEnumerable<UserIdentifiedPackageDetails> FailedStandalones);
