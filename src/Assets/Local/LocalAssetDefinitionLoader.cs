using Eltador.FileSystem;

namespace Eltador.ViewModels.Assets.Local;

/// <summary>Represents a loader that retrieves asset definition metas from a local directory and parses them.</summary>
public class LocalAssetDefinitionLoader : FileSystemAssetDefinitionLoader
{
    /// <summary>Initializes a new instance of the <see cref="LocalAssetDefinitionLoader"/> class.</summary>
    /// <param name="assetIndex">The associated asset index.</param>
    /// <param name="parser">The configured asset definition parser.</param>
    /// <param name="fileSystemProvider">The file system provider to use for reading files.</param>
    public LocalAssetDefinitionLoader(
        LocalAssetIndex assetIndex,
        AssetDefinitionParser parser,
        IFileSystemProvider fileSystemProvider,
        LocalAssetDefinitionCache definitionCache)
        : base(assetIndex, parser, fileSystemProvider, definitionCache)
    {
    }
}
