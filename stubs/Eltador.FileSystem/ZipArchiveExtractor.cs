// Replacement for the maker's library Eltador.FileSystem: extracts zip archives (System.IO.Compression) into a folder.
using System.IO.Compression;

namespace Eltador.FileSystem;

public interface IZipArchiveExtractor
{
    void ExtractAll(Stream archive, string targetDirectory);
    void ExtractAll(string archivePath, string targetDirectory);
}

public class ZipArchiveExtractor : IZipArchiveExtractor
{
    public void ExtractAll(Stream archive, string targetDirectory)
    {
        Directory.CreateDirectory(targetDirectory);
        var root = Path.GetFullPath(targetDirectory);
        using var zip = new ZipArchive(archive, ZipArchiveMode.Read, leaveOpen: true);
        foreach (var entry in zip.Entries)
        {
            var destination = Path.GetFullPath(Path.Combine(root, entry.FullName));
            if (!destination.StartsWith(root, StringComparison.Ordinal))
            {
                throw new IOException($"Archive entry '{entry.FullName}' lies outside the target folder.");
            }

            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
            {
                Directory.CreateDirectory(destination);
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            entry.ExtractToFile(destination, overwrite: true);
        }
    }

    public void ExtractAll(string archivePath, string targetDirectory)
    {
        using var stream = File.OpenRead(archivePath);
        ExtractAll(stream, targetDirectory);
    }
}
