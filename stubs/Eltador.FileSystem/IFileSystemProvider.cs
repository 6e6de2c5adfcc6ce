// Replacement for the maker's library Eltador.FileSystem: the file-system access interface that the view models use instead of System.IO.
namespace Eltador.FileSystem;

public interface IFileSystemProvider
{
    bool Exists(string path);
    bool DirectoryExists(string path);
    void CreateDirectory(string path);
    void Delete(string path);
    void DeleteDirectory(string path, bool recursive = false);
    void DeleteDirectoryIfExists(string path, bool recursive = true);
    void Copy(string source, string destination, bool overwrite = false);

    Stream OpenRead(string path);
    Stream OpenRead(string path, int bufferSize);
    Stream OpenWrite(string path);
    StreamWriter CreateText(string path);

    string ReadAllText(string path);
    byte[] ReadAllBytes(string path);
    void WriteAllText(string path, string contents);
    void WriteAllBytes(string path, byte[] bytes);

    Task<string> ReadAllTextAsync(string path, CancellationToken cancellationToken = default);
    Task<byte[]> ReadAllBytesAsync(string path, CancellationToken cancellationToken = default);
    Task WriteAllTextAsync(string path, string contents, CancellationToken cancellationToken = default);
    Task WriteAllBytesAsync(string path, byte[] bytes, CancellationToken cancellationToken = default);

    IEnumerable<string> EnumerateFiles(string path, string searchPattern = "*", SearchOption searchOption = SearchOption.TopDirectoryOnly);
    IEnumerable<string> EnumerateFiles(string path, string searchPattern, EnumerationOptions options);
    string[] GetDirectories(string path);
    FileInfo GetFileInfo(string path);
}
