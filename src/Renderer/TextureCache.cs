/*
 * Turns in-memory texture bytes into file paths under a cache folder in the temporary directory.
 * Each file is named from a cleaned suggestion and the first 16 hex digits of the content's
 * SHA-256, so identical bytes with the same suggested name and extension share one file. Writing
 * and cleanup take the same lock, so a cleanup cannot remove the folder between a write's
 * existence check and its write.
 */
using System.Security.Cryptography;
using Eltador.FileSystem;

namespace Eltador.ViewModels.Renderer;

/// <summary>
/// Writes texture contents to files in the texture cache folder (under the temporary folder). The file name is the
/// sanitized suggestion plus a hash of the content, so the same content is written once.
/// </summary>
public class TextureCache : ITextureCache
{
    private const string FolderName = "TextureCache";
    private readonly IFileSystemProvider _fileSystemProvider;
    private readonly string _folder;
    private readonly object _lock = new();

    public TextureCache(IFileSystemProvider fileSystemProvider, IApplicationDirectories applicationDirectories)
    {
        _fileSystemProvider = fileSystemProvider;
        _folder = Path.Combine(applicationDirectories.Temporary, FolderName);
    }

    public string Write(byte[] content, string filenameSuggestion, string @extension)
    {
        ArgumentNullException.ThrowIfNull(content);
        // A null suggestion becomes empty, and directory and extension are dropped, e.g.
        // "C:\tex\wood.jpg" gives "wood".
        string name = Path.GetFileNameWithoutExtension(filenameSuggestion ?? string.Empty);
        name = new string(name.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray());
        if (string.IsNullOrWhiteSpace(name))
            name = "Texture";
        // Both "png" and ".png" give ".png"; a null or empty extension adds nothing.
        string ext = string.IsNullOrEmpty(@extension) ? string.Empty : @extension.StartsWith('.') ? @extension : "." + @extension;
        // Sixteen hex characters are the first 8 bytes of the hash.
        string hash = Convert.ToHexString(SHA256.HashData(content)).Substring(0, 16);
        string path = Path.Combine(_folder, $"{name}-{hash}{ext}");

        lock (_lock)
        {
            if (!_fileSystemProvider.Exists(path))
            {
                // The folder is created on each new write because a cleanup may have deleted it
                // since the last one.
                _fileSystemProvider.CreateDirectory(_folder);
                _fileSystemProvider.WriteAllBytes(path, content);
            }
        }

        return path;
    }

    public void CleanPreviouslyLeftoverFiles()
    {
        lock (_lock)
        {
            if (_fileSystemProvider.DirectoryExists(_folder))
                _fileSystemProvider.DeleteDirectory(_folder, true);
        }
    }
}
