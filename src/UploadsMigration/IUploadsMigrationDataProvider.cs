/*
 * Supplies migration-ready upload data in full, as a count or per project, and checks whether a
 * panorama or a standalone package needs migration; for panoramas, previews and assets are checked
 * separately.
 */
using Eltador.ViewModels.Panorama;
using Eltador.WebStandalone.Dto;
using System;
using System.Threading.Tasks;

namespace Eltador.ViewModels.UploadsMigration;

public interface IUploadsMigrationDataProvider
{
    event EventHandler MigrationDataChanged;
    Task<MigrationReadyUploadData> GetAllMigrationDataAsync();
    int GetCurrentMigrationReadyItemsCount();
    bool GetProjectContainsMigrationReadyContent(string projectName);
    (bool AreMigrationPreviewsRequired, bool AreMigrationAssetsRequired) CheckMigrationRequired(PanoramaData panorama);
    bool CheckMigrationRequired(UserIdentifiedPackageDetails standalonePackage);
    void Reset();
}
