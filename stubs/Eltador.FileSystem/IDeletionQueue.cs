// Replacement for the maker's library Eltador.FileSystem: files and folders queued for deletion when the application ends.
namespace Eltador.FileSystem;

public interface IDeletionQueue
{
    void AddFileDeletion(string path);
    void AddDirectoryDeletion(string path);
    /// <summary>Deletes everything queued so far; entries that cannot be deleted stay queued.</summary>
    void Flush();
}

public sealed class DeletionQueue : IDeletionQueue, IDisposable
{
    private readonly object _lock = new();
    private readonly HashSet<string> _files = new(StringComparer.Ordinal);
    private readonly HashSet<string> _directories = new(StringComparer.Ordinal);

    public DeletionQueue()
    {
        // Whatever is still queued is deleted when the process ends.
        AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
    }

    private void OnProcessExit(object? sender, EventArgs e) => Flush();

    public IReadOnlyCollection<string> QueuedFiles { get { lock (_lock) { return _files.ToArray(); } } }
    public IReadOnlyCollection<string> QueuedDirectories { get { lock (_lock) { return _directories.ToArray(); } } }

    public void AddFileDeletion(string path)
    {
        lock (_lock) { _files.Add(Path.GetFullPath(path)); }
    }

    public void AddDirectoryDeletion(string path)
    {
        lock (_lock) { _directories.Add(Path.GetFullPath(path)); }
    }

    public void Flush()
    {
        lock (_lock)
        {
            foreach (var file in _files.ToArray())
            {
                try
                {
                    if (File.Exists(file)) File.Delete(file);
                    _files.Remove(file);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }

            foreach (var directory in _directories.ToArray())
            {
                try
                {
                    if (Directory.Exists(directory)) Directory.Delete(directory, true);
                    _directories.Remove(directory);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }

    public void Dispose()
    {
        AppDomain.CurrentDomain.ProcessExit -= OnProcessExit;
        Flush();
    }
}
