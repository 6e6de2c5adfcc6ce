using System.Collections.Generic;
using Eltador.Cad.Assets;
using Eltador.Renderer;

namespace Eltador.ViewModels.RendererAssetLibrary;

/// <summary>
/// Hovered and selected renderer entities of the asset library mode, and the variant each placed asset shows.
/// </summary>
public interface IAssetMouseState
{
    IReadOnlyCollection<RendererInstanceId> SelectedEntities { get; }

    bool TryGetLastHoveredEntity(out RendererInstanceId instanceId);

    bool IsAssetSelectable(RendererInstanceId instanceId);

    Guid GetVariantId(RendererInstanceId instanceId);

    IEnumerable<RendererInstanceId> GetInstanceIds(Guid variantId, AssetSourceType source);

    void SelectMultipleEntities(IEnumerable<RendererInstanceId> entities);

    void ClearAllEntities();
}
