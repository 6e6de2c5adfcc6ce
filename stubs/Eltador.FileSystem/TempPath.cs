// Replacement for the maker's library Eltador.FileSystem: the application's own temporary folder.
namespace Eltador.FileSystem;

public static class TempPath
{
    private static string? _root;

    /// <summary>Sets the folder returned by <see cref="GetTempPath"/> (ApplicationDirectories sets it to its Temporary folder).</summary>
    public static void SetTempPath(string path) => _root = Path.GetFullPath(path);

    /// <summary>The application's temporary folder; created if missing.</summary>
    public static string GetTempPath()
    {
        var path = _root ?? Path.Combine(Path.GetTempPath(), "Eltador");
        Directory.CreateDirectory(path);
        return path;
    }
}
