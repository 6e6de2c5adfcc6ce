using System;
using System.IO;
using System.Threading.Tasks;

using Eltador.FileFormats.AssetFormat.Serialization;
using Eltador.FileSystem;

namespace Eltador.ViewModels.Assets.Local;

/// <summary>Represents a file provider for Asset files that are stored on the local file system.</summary>
public abstract class LocalAssetFileProviderBase : IAssetFileProvider
{
    private readonly IAssetIndex _assetIndex;
    private readonly IFileSystemProvider _fileSystemProvider;

    /// <summary>Initializes a new instance of the <see cref="LocalAssetFileProviderBase"/> class.</summary>
    /// <param name="fileSystemProvider">The file system provider.</param>
    /// <param name="assetIndex">The asset index.</param>
    public LocalAssetFileProviderBase(IFileSystemProvider fileSystemProvider, IAssetIndex assetIndex)
    {
        _fileSystemProvider = fileSystemProvider;
        _assetIndex = assetIndex;
    }

    /// <inheritdoc/>
    public bool TryGetFilePath(Guid identifier, out string? assetFilePath)
    {
        try
        {
            // Blocks on the async lookup; any exception, including a missing file, is reported as
            // false.
            assetFilePath = GetFilePathAsync(identifier).GetAwaiter().GetResult();
            return true;
        }
        catch
        {
            assetFilePath = null;
            return false;
        }
    }

    /// <summary>Retrieve the Asset file path.</summary>
    /// <param name="identifier">The Asset's ID.</param>
    /// <returns>The Asset file path.</returns>
    /// <exception cref="FileNotFoundException">If the package file does not exist on the server.</exception>
    public async Task<string> GetFilePathAsync(Guid identifier)
    {
        try
        {
            // The data path from the index is tried first.
            string assetDataPath = await _assetIndex.GetAssetDataPathAsync(identifier).ConfigureAwait(false);
            if (!_fileSystemProvider.Exists(assetDataPath))
            {
                throw new FileNotFoundException("No local asset data found for the given ID.");
            }
            return assetDataPath;
        }
        catch
        {
            try
            {
                // Fallback: a parametric asset stored in a folder named by its id beside the
                // definition file.
                string filePath = await GetParametricAssetPathAsync(identifier).ConfigureAwait(false);
                if (_fileSystemProvider.Exists(filePath))
                {
                    return filePath;
                }
            }
            catch
            {
                // Exception should be thrown through first try-catch statemetn.
            }

            // Rethrows the first failure, so callers see the data-path error rather than the
            // fallback's.
            throw;
        }
    }

    private async Task<string> GetParametricAssetPathAsync(Guid identifier)
    {
        string definitionPath = await _assetIndex.GetAssetDefinitionPathAsync(identifier).ConfigureAwait(false);
        // Throws if the definition path has no directory part; the inner catch swallows that.
        return Path.Combine(Path.GetDirectoryName(definitionPath)!,
            identifier.ToString(), AssetPackageSerializer.GetAssetDefinitionFilename(identifier));
    }
}
