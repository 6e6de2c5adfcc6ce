using System;
using System.Collections.Generic;

using Eltador.FileSystem;

namespace Eltador.ViewModels.Assets.Local;

/// <summary>A cache that stores asset definitions which were already loaded so queying the directory is not necessary.</summary>
public class LocalAssetDefinitionCache
{
    private readonly IFileSystemProvider _fileSystemProvider;
    /// <summary>
    /// Not synchronized; concurrent loads need external locking.
    /// </summary>
    private readonly Dictionary<Guid, CacheEntry> _cache = [];

    /// <summary>Initializes a new instance of the <see cref="LocalAssetDefinitionCache"/> class.</summary>
    /// <param name="fileSystemProvider">The provider for file access.</param>
    public LocalAssetDefinitionCache(IFileSystemProvider fileSystemProvider)
    {
        _fileSystemProvider = fileSystemProvider;
    }

    /// <summary>Add a new definition cache entry.</summary>
    /// <param name="assetDefinition">The asset definition instance to add.</param>
    /// <param name="assetDefinitionPath">The asset definition filepath.</param>
    public void AddDefinitionEntry(AssetDefinition assetDefinition, string assetDefinitionPath)
    {
        // Throws if the parsed definition is null, since its Id is read for the key.
        CacheEntry cacheEntry = new(
            assetDefinition,
            _fileSystemProvider.GetFileInfo(assetDefinitionPath).LastWriteTime,
            assetDefinitionPath);
        // Overwrites any older entry for the same Id.
        _cache[assetDefinition.Id] = cacheEntry;
    }

    /// <summary>Tries to get the asset definition cache by the given identifier.</summary>
    /// <param name="identifier">The unique identifier of the asset definition.</param>
    /// <param name="assetDefinition">The asset definition to retrieve.</param>
    /// <returns><see langword="true"/> if the asset got found. Otherwise <see langword="false"/>.</returns>
    public bool TryGetDefinition(Guid identifier, out AssetDefinition? assetDefinition)
    {
        // Every lookup touches the file system to read the last write time, even on a hit.
        if (_cache.TryGetValue(identifier, out CacheEntry? entry) && IsUnchanged(entry))
        {
            assetDefinition = entry.AssetDefinition;
            return true;
        }

        assetDefinition = null;
        return false;
    }

    private bool IsUnchanged(CacheEntry entry)
    {
        // Any difference, older or newer, counts as changed; equality is exact to the tick.
        return _fileSystemProvider.GetFileInfo(entry.AssetDefinitionPath).LastWriteTime == entry.LastWriteTime;
    }

    private class CacheEntry
    {
        public AssetDefinition AssetDefinition { get; }
        public DateTime LastWriteTime { get; }
        public string AssetDefinitionPath { get; }

        public CacheEntry(AssetDefinition assetDefinition, DateTime lastWriteTime, string assetDefinitionPath)
        {
            AssetDefinition = assetDefinition;
            LastWriteTime = lastWriteTime;
            AssetDefinitionPath = assetDefinitionPath;
        }
    }
}
