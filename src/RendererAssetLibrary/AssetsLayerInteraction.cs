using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Eltador.Cad.Assets;
using Eltador.Renderer;
using Eltador.ViewModels.Assets;

namespace Eltador.ViewModels.RendererAssetLibrary;

/// <summary>
/// The asset library mode as the scene's <see cref="AssetsLayer"/> holds it, by the renderer ids of its placed assets:
/// the active tool, the asset under the mouse, the selection, each asset's variant, source and placement definition, and
/// deleting as pending changes that the layer applies to the CAD.
/// </summary>
public sealed class AssetsLayerInteraction : IAssetMouseState, IRendererAssetInteractionController, IAssetPlacementDefinitionProvider
{
    private readonly AssetsLayer _assetsLayer;

    public AssetsLayerInteraction(EltadorScene scene)
    {
        _assetsLayer = scene.Assets;
    }

    public AssetInteractionTool? ActiveTool => _assetsLayer.ActiveTool;

    public IReadOnlyCollection<RendererInstanceId> SelectedEntities => InstanceIds(_assetsLayer.SelectedAssets ?? Enumerable.Empty<AssetSceneItem>()).ToArray();

    public bool TryGetLastHoveredEntity(out RendererInstanceId instanceId)
    {
        instanceId = _assetsLayer.MouseOverAsset?.RendererInstanceID ?? default;
        return instanceId != default;
    }

    public bool IsAssetSelectable(RendererInstanceId instanceId) => Find(instanceId) is { IsReadOnly: false };

    public Guid GetVariantId(RendererInstanceId instanceId) => Find(instanceId)?.VariantId ?? Guid.Empty;

    public IEnumerable<RendererInstanceId> GetInstanceIds(Guid variantId, AssetSourceType source) =>
        InstanceIds(Items.Where(item => item.VariantId == variantId && item.Source == source));

    public void SelectMultipleEntities(IEnumerable<RendererInstanceId> entities) => _assetsLayer.SelectedAssets?.AddRange(Find(entities));

    public void ClearAllEntities() => _assetsLayer.SelectedAssets?.Clear();

    public void DeleteEntities(IEnumerable<RendererInstanceId> entities) => _assetsLayer.InteractiveAssetDelete(Find(entities));

    /// <summary>
    /// The name and outline come from the asset's static data, as for its placeholder; the scene item knows only its
    /// variant, so the variant stands in as the asset id.
    /// </summary>
    public async Task<AssetPlacementDefinition> GetAssetDefinitionAsync(RendererInstanceId instanceId, CancellationToken cancellationToken = default)
    {
        var item = Find(instanceId) ?? throw new KeyNotFoundException($"No placed asset has the renderer id {instanceId}.");
        var staticData = await _assetsLayer.GetStaticDataAsync(item.VariantId, item.Source, cancellationToken: cancellationToken).ConfigureAwait(false);
        var outline = await staticData.GetOutlineAsync(item.VariantId).ConfigureAwait(false);
        return new AssetPlacementDefinition(item.Source, item.VariantId, item.VariantId, staticData.GetName(item.VariantId), outline, item.Customizations.Serialized);
    }

    private IEnumerable<AssetSceneItem> Items => _assetsLayer.Assets.OfType<AssetSceneItem>();

    private AssetSceneItem? Find(RendererInstanceId instanceId) => Items.FirstOrDefault(item => item.RendererInstanceID == instanceId);

    private AssetSceneItem[] Find(IEnumerable<RendererInstanceId> instanceIds)
    {
        var ids = instanceIds.ToHashSet();
        return Items.Where(item => item.RendererInstanceID is { } id && ids.Contains(id)).ToArray();
    }

    private static IEnumerable<RendererInstanceId> InstanceIds(IEnumerable<AssetSceneItem> items) =>
        items.Select(item => item.RendererInstanceID).OfType<RendererInstanceId>();
}
