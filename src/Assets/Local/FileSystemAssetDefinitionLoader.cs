using System;
using System.Threading;
using System.Threading.Tasks;

using Eltador.FileSystem;

namespace Eltador.ViewModels.Assets.Local;

/// <summary>Represents a loader that retrieves asset definition metas from one or multiple local directories and parses them.</summary>
public class FileSystemAssetDefinitionLoader : IAssetDefinitionLoader
{
    private readonly IAssetIndex _assetIndex;
    private readonly LocalAssetDefinitionCache _definitionCache;
    private readonly IFileSystemProvider _fileSystemProvider;
    private readonly AssetDefinitionParser _parser;

    /// <summary>Initializes a new instance of the <see cref="FileSystemAssetDefinitionLoader"/> class.</summary>
    /// <param name="assetIndex">The associated asset index.</param>
    /// <param name="parser">The configured asset definition parser.</param>
    /// <param name="fileSystemProvider">The file system provider to use for reading files.</param>
    public FileSystemAssetDefinitionLoader(
        IAssetIndex assetIndex,
        AssetDefinitionParser parser,
        IFileSystemProvider fileSystemProvider,
        LocalAssetDefinitionCache definitionCache)
    {
        _assetIndex = assetIndex;
        _parser = parser;
        _fileSystemProvider = fileSystemProvider;
        _definitionCache = definitionCache;
    }

    /// <inheritdoc/>
    public async Task<AssetDefinition?> GetDefinitionAsync(Guid assetId, int targetRevision = -1, CancellationToken cancellationToken = default)
    {
        // A cache hit is only returned while the file's last write time still matches the one
        // recorded when it was cached, so edits on disk force a reparse.
        if (_definitionCache.TryGetDefinition(assetId, out AssetDefinition? cachedDefinition))
        {
            return cachedDefinition;
        }

        // The index resolves the path; the cache keys entries by the parsed definition's Id, not
        // by this assetId.
        string definitionLocation = await _assetIndex.GetAssetDefinitionPathAsync(assetId).ConfigureAwait(false);

        // WaitAsync only stops waiting on cancellation; the read itself takes no token and may
        // still run to completion.
        string definitionContent = await _fileSystemProvider.ReadAllTextAsync(definitionLocation)
            .WaitAsync(cancellationToken)
            .ConfigureAwait(false);

        AssetDefinition? definition =_parser.ParseDefinition(definitionContent);

        // Records the file's current last write time, which later lookups compare against.
        _definitionCache.AddDefinitionEntry(definition, definitionLocation);

        return definition;
    }
}
