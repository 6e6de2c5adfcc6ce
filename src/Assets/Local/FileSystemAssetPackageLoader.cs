using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Eltador.FileSystem;

namespace Eltador.ViewModels.Assets.Local;

/// <summary>Represents a package loader for a cached file system asset server.</summary>
public class FileSystemAssetPackageLoader : IAssetPackageLoader
{
    private readonly IAssetFileProvider _assetFileProvider;

    /// <summary>Initializes a new instance of the <see cref="FileSystemAssetPackageLoader"/> class.</summary>
    /// <param name="assetFileProvider">The file provider for assets.</param>
    public FileSystemAssetPackageLoader(IAssetFileProvider assetFileProvider)
    {
        _assetFileProvider = assetFileProvider;
    }

    /// <inheritdoc/>
    public AssetLoadingResult LoadPackages(ICollection<Guid> assetIds, CancellationToken cancellationToken = default)
    {
        var successfulIds = new List<Guid>();
        var unsuccessfulIds = new List<Guid>();

        // Duplicate ids are checked once, so each id appears in at most one result list.
        foreach (Guid assetId in assetIds.Distinct())
        {
            // Cancellation is checked before each asset, so partial results are discarded by the
            // exception.
            cancellationToken.ThrowIfCancellationRequested();

            // Only the existence of a file path matters; the path itself is not kept.
            if (_assetFileProvider.TryGetFilePath(assetId, out string? file))
            {
                successfulIds.Add(assetId);
            }
            else
            {
                unsuccessfulIds.Add(assetId);
            }
        }

        return new AssetLoadingResult(successfulIds, unsuccessfulIds);
    }
}
