// Stand-in for the renderer's host program: its update check (IUpdateStatusProvider) against a local replacement of the update server: the release manifest "update.json" in a folder.
using Eltador.Versioning.Dto;
using Eltador.ViewModels;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Eltador.Host;

/// <summary>
/// Reads the latest release from <c>&lt;folder&gt;/update.json</c> (<c>{"LatestVersion":"1.2.3","DownloadUri":"...","ReleaseNotes":"..."}</c>)
/// and compares it with the product's version. Versions the user chose to skip are not offered.
/// Installing needs the user's consent, which the host asks through the given callback (none: not installed).
/// </summary>
public sealed class HostUpdateStatusProvider : IUpdateStatusProvider
{
    public const string FileName = "update.json";

    private readonly string _folder;
    private readonly IVersionReader _versionReader;
    private readonly IProjectSettings _projectSettings;
    private readonly ILogger _logger;
    private readonly Func<UpdateDataResponse, bool>? _askUserToInstall;

    public HostUpdateStatusProvider(string folder, IVersionReader versionReader, IProjectSettings projectSettings, ILogger logger,
        Func<UpdateDataResponse, bool>? askUserToInstall = null)
    {
        _folder = folder;
        _versionReader = versionReader;
        _projectSettings = projectSettings;
        _logger = logger;
        _askUserToInstall = askUserToInstall;
    }

    public async Task<bool> CheckForUpdatesAsync()
    {
        var update = await QueryUpdateDataAsync().ConfigureAwait(false);
        if (!update.IsUpdateAvailable || update.LatestVersion is null)
        {
            return false;
        }

        if (_projectSettings.SkippedVersions.Contains(update.LatestVersion))
        {
            _logger.LogInformation("Update {Version} is available but skipped by the user.", update.LatestVersion);
            return false;
        }

        _logger.LogInformation("Update {Version} is available.", update.LatestVersion);
        return _askUserToInstall?.Invoke(update) ?? false;
    }

    public async Task<UpdateDataResponse> QueryUpdateDataAsync()
    {
        var file = Path.Combine(_folder, FileName);
        if (!File.Exists(file))
        {
            return new UpdateDataResponse { IsUpdateAvailable = false };
        }

        var manifest = JsonConvert.DeserializeObject<Manifest>(await File.ReadAllTextAsync(file).ConfigureAwait(false)) ?? new Manifest();
        bool available = Version.TryParse(manifest.LatestVersion, out var latest) && latest > _versionReader.ReadProductVersion();
        return new UpdateDataResponse
        {
            IsUpdateAvailable = available,
            LatestVersion = manifest.LatestVersion,
            DownloadUri = Uri.TryCreate(manifest.DownloadUri, UriKind.RelativeOrAbsolute, out var uri) ? uri : null,
            ReleaseNotes = manifest.ReleaseNotes,
        };
    }

    private sealed class Manifest
    {
        public string? LatestVersion { get; set; }
        public string? DownloadUri { get; set; }
        public string? ReleaseNotes { get; set; }
    }
}
