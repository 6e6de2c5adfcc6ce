// Replacement for the maker's site-context library (Eltador.SiteContext.DataTypes): what is sent to the renderer for a site context, and the renderer's mouse events on it.
using Eltador.Renderer;
using Eltador.RendererApi;
using GlmSharp;

namespace Eltador.SiteContext.DataTypes;

public sealed record SiteContextTransferArgs
{
    public IReadOnlyCollection<SiteContext3dData> Data { get; init; } = [];
    /// <summary>Elements that are sent hidden.</summary>
    public IReadOnlySet<SiteContextMetaData> HiddenData { get; init; } = new HashSet<SiteContextMetaData>();
    public mat4 Transformation { get; init; } = mat4.Identity;
    public ElevationData ElevationData { get; init; } = new();
}

public sealed class SiteContextMouseInteractionEventArgs(
    SiteContextMetaData data,
    RendererInstanceId rendererId,
    EntityInteractionEventKind action,
    EltadorAPI.EntityMouseInteractionParams interactionParams) : EventArgs
{
    public SiteContextMetaData Data { get; } = data;
    public RendererInstanceId RendererId { get; } = rendererId;
    public EntityInteractionEventKind Action { get; } = action;
    public EltadorAPI.EntityMouseInteractionParams InteractionParams { get; } = interactionParams;
}
