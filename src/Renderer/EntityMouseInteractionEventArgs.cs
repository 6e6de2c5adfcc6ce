/*
 * Event data for a mouse interaction with an entity. It keeps the interaction kind and turns the
 * renderer's button value into the view model's MouseButton.
 */
using Eltador.RendererApi;
using Eltador.Renderer;

namespace Eltador.ViewModels.Renderer;

public class EntityMouseInteractionEventArgs : EntityEventArgs {
    public EntityInteractionEventKind Action { get; }
    public MouseButton? PressedButton { get; }

    public EntityMouseInteractionEventArgs(RendererInstanceId instanceId,
                                           EntityInteractionEventKind action,
                                           EltadorAPI.EntityMouseInteractionParams interactionParams)
        : base(instanceId) {
        Action = action;

        // Only exactly Left, Right or Middle map to a button. Any other value gives null, so
        // handlers must allow for a missing button.
        PressedButton = interactionParams.ClickedMouseButtons switch {
            EltadorAPI.EntityMouseInteractionMouseButton.Left => MouseButton.Left,
            EltadorAPI.EntityMouseInteractionMouseButton.Right => MouseButton.Right,
            EltadorAPI.EntityMouseInteractionMouseButton.Middle => MouseButton.Middle,
            _ => null
        };
    }
}
