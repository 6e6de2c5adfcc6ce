using Eltador.FileSystem;

namespace Eltador.ViewModels.Assets.Local;

/// <summary>Represents a file provider for Asset files that are stored on the local file system.</summary>
public class LocalAssetFileProvider : LocalAssetFileProviderBase
{
    /// <summary>Initializes a new instance of the <see cref="LocalAssetFileProvider"/> class.</summary>
    /// <param name="fileSystemProvider">The file system provider.</param>
    /// <param name="assetIndex">The asset index.</param>
    public LocalAssetFileProvider(IFileSystemProvider fileSystemProvider, LocalAssetIndex assetIndex)
        : base(fileSystemProvider, assetIndex)
    {
    }
}
