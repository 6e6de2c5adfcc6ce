using System;
using Eltador.Renderer;
using Eltador.RendererApi;

namespace Eltador.ViewModels.RendererAssetLibrary;

/// <summary>
/// A mouse interaction of the renderer with one entity.
/// </summary>
public class EntityMouseInteractionEventArgs : EventArgs
{
    public EntityMouseInteractionEventArgs(RendererInstanceId rendererInstanceId, EntityInteractionEventKind action, EltadorAPI.EntityMouseInteractionParams interactionParams)
    {
        RendererInstanceId = rendererInstanceId;
        Action = action;
        InteractionParams = interactionParams;
    }

    public RendererInstanceId RendererInstanceId { get; }

    public EntityInteractionEventKind Action { get; }

    /// <summary>Set for MouseMove only; default for other kinds.</summary>
    public EltadorAPI.EntityMouseInteractionParams InteractionParams { get; }
}
