// Replacement for the maker's web-standalone upload service (namespace Eltador.WebStandalone): packages are stored in a folder (one sub-folder per package plus packages.json); what is uploaded is listed back, replaced and deleted.
using Eltador.WebStandalone.Dto;
using Newtonsoft.Json;

namespace Eltador.WebStandalone;

/// <summary>Client of the service that hosts uploaded web standalones.</summary>
public interface IWebStandaloneUploadClient
{
    Task<UploadResult> UploadAsync(UploadPackageData data, UserIdentity owner, IProgress<ByteCountProgress>? progress, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<UserIdentifiedPackageDetails>> GetAllAsync(CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid packageId, UserIdentity owner, CancellationToken cancellationToken = default);
    /// <summary>Puts the content of the source package in place of the target package (which keeps its id and link) and removes the source.</summary>
    Task<PackageDetails> ReplaceAsync(Guid sourceId, Guid targetId, CancellationToken cancellationToken = default);
}

/// <summary>Keeps the uploaded packages in a folder. Times are stored in UTC; a package's view link is its folder.</summary>
public sealed class FolderWebStandaloneUploadClient : IWebStandaloneUploadClient
{
    private const string IndexFileName = "packages.json";
    private readonly string _folder;
    private readonly SemaphoreSlim _lock = new(1, 1);

    public FolderWebStandaloneUploadClient(string folder) => _folder = folder;

    public async Task<UploadResult> UploadAsync(UploadPackageData data, UserIdentity owner, IProgress<ByteCountProgress>? progress, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(data.PackagePath) || !(File.Exists(data.PackagePath) || Directory.Exists(data.PackagePath)))
            throw new FileNotFoundException("The package to upload does not exist.", data.PackagePath);

        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var id = Guid.NewGuid();
            var target = PackageFolder(id);
            CopyPackage(data.PackagePath, target, progress, cancellationToken);
            var details = new UserIdentifiedPackageDetails
            {
                Id = id,
                ProjectName = data.ProjectName,
                CreateTime = DateTime.UtcNow,
                ViewLink = new Uri(Path.GetFullPath(target) + Path.DirectorySeparatorChar).AbsoluteUri,
                Owner = owner,
            };
            var index = ReadIndex();
            index.Add(details);
            WriteIndex(index);
            return new UploadResult { PackageId = id, Location = new Uri(details.ViewLink) };
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<IReadOnlyList<UserIdentifiedPackageDetails>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return ReadIndex();
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task DeleteAsync(Guid packageId, UserIdentity owner, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var index = ReadIndex();
            var package = index.FirstOrDefault(p => p.Id == packageId) ?? throw new KeyNotFoundException($"No package {packageId}.");
            if (package.Owner.UserId != owner.UserId)
                throw new UnauthorizedAccessException("Only the owner can delete a package.");
            index.Remove(package);
            WriteIndex(index);
            if (Directory.Exists(PackageFolder(packageId)))
                Directory.Delete(PackageFolder(packageId), true);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<PackageDetails> ReplaceAsync(Guid sourceId, Guid targetId, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var index = ReadIndex();
            var source = index.FirstOrDefault(p => p.Id == sourceId) ?? throw new KeyNotFoundException($"No package {sourceId}.");
            var target = index.FirstOrDefault(p => p.Id == targetId) ?? throw new KeyNotFoundException($"No package {targetId}.");
            var targetFolder = PackageFolder(targetId);
            if (Directory.Exists(targetFolder))
                Directory.Delete(targetFolder, true);
            Directory.Move(PackageFolder(sourceId), targetFolder);
            target.ProjectName = source.ProjectName;
            target.CreateTime = DateTime.UtcNow;
            index.Remove(source);
            WriteIndex(index);
            return new PackageDetails { Id = target.Id, ProjectName = target.ProjectName, CreateTime = target.CreateTime, ViewLink = target.ViewLink };
        }
        finally
        {
            _lock.Release();
        }
    }

    private string PackageFolder(Guid id) => Path.Combine(_folder, id.ToString("N"));

    private List<UserIdentifiedPackageDetails> ReadIndex()
    {
        var path = Path.Combine(_folder, IndexFileName);
        return File.Exists(path)
            ? JsonConvert.DeserializeObject<List<UserIdentifiedPackageDetails>>(File.ReadAllText(path)) ?? new()
            : new();
    }

    private void WriteIndex(List<UserIdentifiedPackageDetails> index)
    {
        Directory.CreateDirectory(_folder);
        File.WriteAllText(Path.Combine(_folder, IndexFileName), JsonConvert.SerializeObject(index, Formatting.Indented));
    }

    private static void CopyPackage(string source, string targetFolder, IProgress<ByteCountProgress>? progress, CancellationToken cancellationToken)
    {
        var files = File.Exists(source)
            ? new[] { (Source: source, Relative: Path.GetFileName(source)) }
            : Directory.GetFiles(source, "*", SearchOption.AllDirectories).Select(f => (Source: f, Relative: Path.GetRelativePath(source, f))).ToArray();
        var total = files.Sum(f => new FileInfo(f.Source).Length);
        long done = 0;
        progress?.Report(new ByteCountProgress(0, total));
        foreach (var (file, relative) in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var target = Path.Combine(targetFolder, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
            done += new FileInfo(file).Length;
            progress?.Report(new ByteCountProgress(done, total));
        }
    }
}
