/*
 * Pairs an old online panorama with the id of a panorama in the account.
 */
using Eltador.ViewModels.Panorama;

namespace Eltador.ViewModels.UploadsMigration;

public class MigrationPanoramaConflictData
{
    public PanoramaData OldOnlinePanoramaData { get; init; }

    public Guid AccountPanoramaId { get; init; }
}
