/*
 * Records an asset placement for click tracking. The asset id, the placement mode string and the
 * asset source are serialized as data contract members, and the action type is fixed to
 * AssetPlacement.
 */
using Eltador.Cad.Assets;
using System.Runtime.Serialization;

namespace Eltador.ViewModels.ClickTracking;

[DataContract]
public class AssetPlacementUserAction(Guid assetId, string placementMode, AssetSourceType source) : UserAction
{
    public override UserActionType ActionType => UserActionType.AssetPlacement;

    [DataMember]
    public Guid AssetId { get; private set; } = assetId;

    [DataMember]
    public string PlacementMode { get; private set; } = placementMode;

    [DataMember]
    public AssetSourceType Source { get; private set; } = source;
}
