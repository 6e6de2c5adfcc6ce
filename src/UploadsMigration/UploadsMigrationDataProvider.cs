using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Eltador.ViewModels.Panorama;
using Eltador.ViewModels.WebStandalone;
using Eltador.WebStandalone.Dto;

namespace Eltador.ViewModels.UploadsMigration;

/// <summary>
/// Finds the uploads made the legacy way that are ready to move into the account: local legacy
/// panoramas (those that also have an account copy are conflicts) and web standalones that belong to
/// no account. The data is gathered from the panorama and web-standalone providers (raising
/// <see cref="MigrationDataChanged"/>) and kept until their content changes or <see cref="Reset"/> is called.
/// </summary>
public sealed class UploadsMigrationDataProvider : IUploadsMigrationDataProvider, IDisposable
{
    private readonly IPanoramaProvider _panoramaProvider;
    private readonly IWebStandaloneProvider _webStandaloneProvider;
    private readonly object _lock = new();
    private MigrationReadyUploadData? _migrationData;

    public UploadsMigrationDataProvider(IPanoramaProvider panoramaProvider, IWebStandaloneProvider webStandaloneProvider)
    {
        _panoramaProvider = panoramaProvider;
        _webStandaloneProvider = webStandaloneProvider;
        _panoramaProvider.PanoramaRead += OnUploadsChanged;
        _panoramaProvider.PanoramaDeleted += OnUploadsChanged;
        _webStandaloneProvider.PackageUploaded += OnUploadsChanged;
    }

    public event EventHandler? MigrationDataChanged;

    public async Task<MigrationReadyUploadData> GetAllMigrationDataAsync()
    {
        lock (_lock)
        {
            if (_migrationData != null)
            {
                return _migrationData;
            }
        }

        var panoramas = new Dictionary<string, PanoramaData>();
        await _panoramaProvider.LoadAllAsync(e =>
        {
            lock (panoramas)
            {
                if (e.Clean)
                {
                    panoramas.Clear();
                }

                foreach (var (file, data) in e.Panoramas)
                {
                    panoramas[file] = data;
                }
            }
        }).ConfigureAwait(false);
        var standalones = await _webStandaloneProvider.GetAllAsync().ConfigureAwait(false);

        var legacyPanoramas = panoramas.Where(p => IsLegacy(p.Value)).ToList();
        var migrationData = new MigrationReadyUploadData
        {
            Panoramas = legacyPanoramas
                .Where(p => p.Value.AccountPanoramaGuid == Guid.Empty)
                .Select(p => new MigrationPanoramaData { Filename = p.Key, Data = p.Value })
                .ToList(),
            ConflictingPanoramas = legacyPanoramas
                .Where(p => p.Value.AccountPanoramaGuid != Guid.Empty)
                .Select(p => new MigrationPanoramaConflictData { OldOnlinePanoramaData = p.Value, AccountPanoramaId = p.Value.AccountPanoramaGuid })
                .ToList(),
            EltadorAccountPanoramas = new List<PanoramaData>(),
            EltadorAccountGalleries = new List<Eltador.Panorama.Dto.PanoramaTour>(),
            Standalones = standalones.Where(CheckMigrationRequired).ToList(),
            EltadorAccountStandalones = new List<PackageDetails>(),
        };

        lock (_lock)
        {
            _migrationData = migrationData;
        }

        MigrationDataChanged?.Invoke(this, EventArgs.Empty);
        return migrationData;
    }

    public int GetCurrentMigrationReadyItemsCount()
    {
        lock (_lock)
        {
            return _migrationData?.AllMigrationItemsCount ?? 0;
        }
    }

    public bool GetProjectContainsMigrationReadyContent(string projectName)
    {
        MigrationReadyUploadData? data;
        lock (_lock)
        {
            data = _migrationData;
        }

        return data != null
               && (data.Panoramas.Any(p => p.Data.ProjectName == projectName)
                   || data.ConflictingPanoramas.Any(p => p.OldOnlinePanoramaData.ProjectName == projectName)
                   || data.Standalones.Any(s => s.ProjectName == projectName));
    }

    /// <summary>
    /// A panorama is legacy when it is flagged so or was uploaded the legacy way (it has a legacy
    /// view link, see <see cref="MigrationPanoramaData.IsLegacyOnlinePanorama"/>).
    /// </summary>
    private static bool IsLegacy(PanoramaData? panorama) => panorama != null && (panorama.IsLegacyPanorama || panorama.ViewLink != null);

    /// <summary>
    /// A legacy panorama needs migration; if it also has an account copy, the two conflict.
    /// </summary>
    public (bool AreMigrationPreviewsRequired, bool AreMigrationAssetsRequired) CheckMigrationRequired(PanoramaData panorama)
    {
        var isLegacy = IsLegacy(panorama);
        return (isLegacy, isLegacy && panorama!.AccountPanoramaGuid != Guid.Empty);
    }

    /// <summary>
    /// A web standalone that belongs to no account needs migration.
    /// </summary>
    public bool CheckMigrationRequired(UserIdentifiedPackageDetails standalonePackage)
    {
        return string.IsNullOrEmpty(standalonePackage?.Owner?.UserId);
    }

    public void Reset()
    {
        lock (_lock)
        {
            _migrationData = null;
        }

        MigrationDataChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnUploadsChanged(object? sender, EventArgs e) => Reset();

    public void Dispose()
    {
        _panoramaProvider.PanoramaRead -= OnUploadsChanged;
        _panoramaProvider.PanoramaDeleted -= OnUploadsChanged;
        _webStandaloneProvider.PackageUploaded -= OnUploadsChanged;
    }
}
