/*
 * Groups the uploads found for migration by kind, with counts per kind and a total across all six
 * lists.
 */
using Eltador.Panorama.Dto;
using Eltador.ViewModels.Panorama;
using Eltador.WebStandalone.Dto;

namespace Eltador.ViewModels.UploadsMigration;

public sealed class MigrationReadyUploadData
{
    public List<MigrationPanoramaData> Panoramas { get; init; }

    public List<MigrationPanoramaConflictData> ConflictingPanoramas { get; init; }

    public List<PanoramaData> EltadorAccountPanoramas { get; init; }

    public List<PanoramaTour> EltadorAccountGalleries { get; init; }

    public List<UserIdentifiedPackageDetails> Standalones { get; init; }

    public List<PackageDetails> EltadorAccountStandalones { get; init; }

    /// <summary>
    /// False only when all six lists are empty. Every list must be set, because the counts read
    /// each one without a null check.
    /// </summary>
    public bool HasData => AllMigrationItemsCount != 0;

    /// <summary>
    /// Counts plain, conflicting and account panoramas together: 2 + 1 + 3 gives 6.
    /// </summary>
    public int PanoramaCount => Panoramas.Count + ConflictingPanoramas.Count + EltadorAccountPanoramas.Count;

    public int GalleryCount => EltadorAccountGalleries.Count;

    public int StandaloneCount => Standalones.Count + EltadorAccountStandalones.Count;

    public int AllMigrationItemsCount => Panoramas.Count + ConflictingPanoramas.Count + 
                                         EltadorAccountPanoramas.Count + EltadorAccountGalleries.Count + 
                                         Standalones.Count + EltadorAccountStandalones.Count;
}
