/*
 * Scene item that shows an exported RPC asset as a read-only model, built through the assets
 * layer. Its model key combines the exported RPC with the current paper-model flag. When the
 * global paper-model state changes, the key is replaced and a property change for ModelKey is
 * raised.
 */
using Eltador.Cad.ExportedWorld;
using Eltador.Cad.Assets;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Eltador.RendererApi.DataModel;
using Eltador.SceneModel;
using GlmSharp;
using Eltador.ViewModels.PaperModel;

namespace Eltador.ViewModels.Assets;

public class RPCSceneItem : AssetSceneItem, IPaperModelItem
{
    /// <summary>
    /// Record equality makes two keys match only when both the RPC and the paper-model flag are
    /// equal.
    /// </summary>
    public record RPCModelKey(ExportedRpc ExportedRpc, bool PaperModel);

    private RPCModelKey _rpcModelKey;

    public RPCSceneItem(ExportedRpc exportedRpc, AssetsLayer assetsLayer, AssetSourceType source,
        Guid variantId, string? name, mat4 transform)
        : base(assetsLayer, source, variantId, name)
    {
        ExportedRpc = exportedRpc;
        _rpcModelKey = new RPCModelKey(ExportedRpc, IsPaperModelEnabled);
        LocalTransform = transform;
    }

    public ExportedRpc ExportedRpc { get; }

    protected override IEnumerable<object> AdditionalModelKeys => Array.Empty<object>();
    protected override object? ModelKey => _rpcModelKey;

    public override bool IsReadOnly => true;

    /// <summary>
    /// Returns true unconditionally, so this item always passes the paper-model filter.
    /// </summary>
    protected override bool PassesPaperModelFilter()
    {
        return true;
    }

    protected override Task<Model> GenerateModelAsync(object modelKey,
        CancellationToken cancellationToken = default)
    {
        if (modelKey is RPCModelKey rpcmodelkey)
        {
            return GenerateRPCModelAsync(rpcmodelkey, AssetsLayer, cancellationToken);
        }

        // Any key other than an RPCModelKey is rejected.
        throw new ArgumentException("Unsupported model key", nameof(modelKey));
    }

    private static async Task<Model> GenerateRPCModelAsync(RPCModelKey rpcmodelkey,
        AssetsLayer assetsLayer, CancellationToken cancellationToken)
    {
        var rpcModel = new RPCModel
        {
            Data = await assetsLayer.CreateRPCDataAsync(rpcmodelkey.ExportedRpc, rpcmodelkey.PaperModel, cancellationToken)
        };

        return rpcModel;
    }

    void IPaperModelItem.OnPaperModelGlobalStateChanged(PaperModelMode mode)
    {
        // The mode argument is not used; the flag is read again from IsPaperModelEnabled.
        _rpcModelKey = _rpcModelKey with { PaperModel = IsPaperModelEnabled };
        OnPropertyChanged(nameof(ModelKey));
    }
}
