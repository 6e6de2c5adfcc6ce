/*
 * Declares how the exported CAD world reaches the renderer: either a full send of a new root or a
 * diff update against the last root, with events raised around each transfer and when an asset
 * download fails. It also exposes read-only lookups, by entity path, of the sent instances and
 * their group memberships. Through IRendererWorldState it adds the reverse lookup from renderer id
 * to entity path, and through INotifyPropertyChanged it reports changes such as IsUpdateInProgress
 * to bindings.
 */
using System.ComponentModel;
using Eltador.Cad.ExportedWorld;
using Eltador.Cad.Assets;
using Eltador.Renderer;
using Eltador.RendererApi;
using Eltador.WorldExport;
using Eltador.WorldTransfer;
using GlmSharp;

namespace Eltador.ViewModels.Renderer;

/// <summary>
/// Sends the exported CAD world to the renderer and keeps the lookups of what was sent.
/// </summary>
public interface IRendererWorldUpdater : IRendererWorldState, INotifyPropertyChanged
{
    event EventHandler<WorldTransferEventArgs> UpdateStarted;
    event EventHandler<WorldTransferEventArgs> UpdateComplete;
    event EventHandler<WorldTransferEventArgs> SendingGeometry;
    event EventHandler<AssetDownloadFailedEventArgs> AssetDownloadFailed;
    event EventHandler<WorldTransferEventArgs> InitialUpdateCompleted;

    IReadOnlyDictionary<EntityPath, SentModelInstance> Instances { get; }
    IReadOnlyDictionary<EntityPath, ExportId> EntityPathGroupMembershipIds { get; }
    bool IsUpdateInProgress { get; }

    bool TrySendNewModel(ExportedModelInstance root, IDictionary<ExportId, WorldGraphMaterial> materials);

    bool TrySendDiffUpdate(ExportedModelInstance root, IDictionary<ExportId, WorldGraphMaterial> materials,
        bool forceAssetInstancePositionRefresh, IEnumerable<EntityPath> ignoredModels = null);

    IDisposable DeferUpdates();
    void UpdateAssets(IEnumerable<AssetModelKey> keys, AssetSourceType assetSourceType);
    void UpdateAssets(IEnumerable<Guid> assetIds, AssetSourceType assetSourceType);
    void ApplySectionPlane(dvec4? sectionPlane);
    dvec4? GetAppliedSectionPlane();
    TreeDifferences GetDifferenceFromLastRoot(ExportedModelInstance geometry);
}
