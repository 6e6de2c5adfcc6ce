// Replacement for the maker's library Eltador.FileSystem: IFileSystemProvider over the real disk (System.IO).
namespace Eltador.FileSystem;

public class FileSystemProvider : IFileSystemProvider
{
    public bool Exists(string path) => File.Exists(path);

    public bool DirectoryExists(string path) => Directory.Exists(path);

    public void CreateDirectory(string path)
    {
        if (!string.IsNullOrEmpty(path))
        {
            Directory.CreateDirectory(path);
        }
    }

    public void Delete(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    public void DeleteDirectory(string path, bool recursive = false) => Directory.Delete(path, recursive);

    public void DeleteDirectoryIfExists(string path, bool recursive = true)
    {
        if (Directory.Exists(path))
        {
            Directory.Delete(path, recursive);
        }
    }

    public void Copy(string source, string destination, bool overwrite = false)
    {
        var directory = Path.GetDirectoryName(destination);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.Copy(source, destination, overwrite);
    }

    public Stream OpenRead(string path) => File.OpenRead(path);

    public Stream OpenRead(string path, int bufferSize) =>
        new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize);

    public Stream OpenWrite(string path)
    {
        EnsureParentDirectory(path);
        return new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
    }

    public StreamWriter CreateText(string path)
    {
        EnsureParentDirectory(path);
        return File.CreateText(path);
    }

    public string ReadAllText(string path) => File.ReadAllText(path);

    public byte[] ReadAllBytes(string path) => File.ReadAllBytes(path);

    public void WriteAllText(string path, string contents)
    {
        EnsureParentDirectory(path);
        File.WriteAllText(path, contents);
    }

    public void WriteAllBytes(string path, byte[] bytes)
    {
        EnsureParentDirectory(path);
        File.WriteAllBytes(path, bytes);
    }

    public Task<string> ReadAllTextAsync(string path, CancellationToken cancellationToken = default) =>
        File.ReadAllTextAsync(path, cancellationToken);

    public Task<byte[]> ReadAllBytesAsync(string path, CancellationToken cancellationToken = default) =>
        File.ReadAllBytesAsync(path, cancellationToken);

    public Task WriteAllTextAsync(string path, string contents, CancellationToken cancellationToken = default)
    {
        EnsureParentDirectory(path);
        return File.WriteAllTextAsync(path, contents, cancellationToken);
    }

    public Task WriteAllBytesAsync(string path, byte[] bytes, CancellationToken cancellationToken = default)
    {
        EnsureParentDirectory(path);
        return File.WriteAllBytesAsync(path, bytes, cancellationToken);
    }

    public IEnumerable<string> EnumerateFiles(string path, string searchPattern = "*", SearchOption searchOption = SearchOption.TopDirectoryOnly) =>
        Directory.Exists(path) ? Directory.EnumerateFiles(path, searchPattern, searchOption) : Enumerable.Empty<string>();

    public IEnumerable<string> EnumerateFiles(string path, string searchPattern, EnumerationOptions options) =>
        Directory.Exists(path) ? Directory.EnumerateFiles(path, searchPattern, options) : Enumerable.Empty<string>();

    public string[] GetDirectories(string path) => Directory.Exists(path) ? Directory.GetDirectories(path) : [];

    public FileInfo GetFileInfo(string path) => new(path);

    private static void EnsureParentDirectory(string path)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }
}
