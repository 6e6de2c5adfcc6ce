using System.Collections.Generic;
using Eltador.Renderer;
using Eltador.RendererApi;

namespace Eltador.ViewModels.RendererAssetLibrary;

/// <summary>
/// Hovered and selected renderer entities of the asset library mode.
/// </summary>
public interface IAssetMouseState
{
    IReadOnlyCollection<RendererInstanceId> SelectedEntities { get; }

    bool TryGetLastHoveredEntity(out RendererInstanceId instanceId);

    bool IsAssetSelectable(RendererInstanceId instanceId);

    void SelectEntity(RendererInstanceId instanceId);

    void SelectMultipleEntities(IEnumerable<ModelEntityId> entities, SceneEntityType entityType);

    void ClearAllEntities();

    void ClearHoveredEntities();

    void ReapplyVisualEffects();
}
