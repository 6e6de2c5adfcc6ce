/*
 * Selection event data for a model instance, with the hit target type and world-space hit
 * position. The base class holds the status change.
 */
using Eltador.Renderer;
using Eltador.RendererApi;
using GlmSharp;

namespace Eltador.ViewModels.Renderer;

public sealed class EntitySelectionEventArgs : SelectionEventArgs {
    public EntitySelectionTargetType TargetType { get; }

    public RendererInstanceId? SelectedInstance { get; }
    public vec3 WorldspacePosition { get; }

    public EntitySelectionEventArgs(uint modelId,
                                    uint instanceId,
                                    EntitySelectionTargetType targetType,
                                    SelectionStatusChange statusChange,
                                    vec3 worldspacePosition) : base(statusChange) {
        // A modelId of uint.MaxValue means nothing was hit: SelectedInstance becomes null and
        // instanceId is ignored. Otherwise the pair is wrapped as a Model entity id.
        SelectedInstance =
            modelId == uint.MaxValue ? null : new RendererInstanceId(modelId, instanceId, SceneEntityType.Model);
        TargetType = targetType;
        WorldspacePosition = worldspacePosition;
    }
}
