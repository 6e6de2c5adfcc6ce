/*
 * Points the local asset index at the OfflineAssets folder of the user's local data. It indexes
 * only definitions whose head has IsEltadorAsset set and tags them as OfflineStore.
 */
using System;
using System.IO;
using Eltador.Cad.Assets;
using Eltador.FileSystem;

namespace Eltador.ViewModels.Assets.Local;

/// <summary>
/// Index of the downloaded offline asset library (the maker's own assets, see <see cref="AssetDownloader"/>).
/// </summary>
public class OfflineAssetIndex : LocalAssetIndexBase
{
    public OfflineAssetIndex(
        IFileSystemProvider fileSystemProvider,
        AssetDefinitionParser parser,
        IApplicationDirectories applicationDirectories,
        ILogger? logger)
        : base(fileSystemProvider, parser, logger)
    {
        // Assigned before InitializeIndex runs, so the folder is already known when indexing
        // starts.
        SourceDirectory = Path.Combine(applicationDirectories.LocalUserData, "OfflineAssets");
        InitializeIndex();
    }

    public override string SourceDirectory { get; }

    protected override AssetSourceType AssetSourceType { get; } = AssetSourceType.OfflineStore;

    protected override bool FilterMetaFile(Guid id, AssetDefinitionHead head) => head.IsEltadorAsset;
}
