// Replacement for the maker's update service client (namespace Eltador.Versioning.Dto): the answer to an update query.
namespace Eltador.Versioning.Dto;

public sealed class UpdateDataResponse
{
    public bool IsUpdateAvailable { get; init; }
    public string? LatestVersion { get; init; }
    public Uri? DownloadUri { get; init; }
    public string? ReleaseNotes { get; init; }
}
