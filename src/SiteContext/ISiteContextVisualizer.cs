/*
 * Contract for showing site context in the renderer: sending and removing it with or without a
 * world update, swapping it with a placeholder and back, updating terrain, highlighting, hiding
 * and showing items, and queries for its transformation, bounding box and overlapping items.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Eltador.SiteContext.DataTypes;

namespace Eltador.ViewModels.SiteContext;

// ReSharper disable once InconsistentNaming
public interface ISiteContextVisualizer
{
    event EventHandler<SiteContextMouseInteractionEventArgs>? RendererMouseEvent;

    GlmSharp.mat4 SiteContextTransformation { get; }

    bool IsAnySiteContextElementVisible { get; }

    /// <summary>
    /// Takes a target position relative to the center and a rotation, and returns the
    /// transformation asynchronously.
    /// </summary>
    Task<GlmSharp.mat4> GetAlignmentTransformationAsync(GlmSharp.vec3 targetSitePositionRelativeToCenter, double rotation);

    void SendSiteContextWithWorldUpdate(SiteContextTransferArgs transferArgs);

    void SendSiteContext(SiteContextTransferArgs transferArgs);

    void RemoveSiteContextWithWorldUpdate();

    void RemoveSiteContext();
    void ResetSiteContextState();

    Task<IEnumerable<SiteContextMetaData>> GetOverlappingItemsAsync();

    void SetItemHighlights(IEnumerable<SiteContextMetaData> items, RendererApi.IVisualEffect effect);

    void HideItems(IEnumerable<SiteContextMetaData> items);

    void ShowItems(IEnumerable<SiteContextMetaData> items);

    /// <summary>
    /// The cancellation token is optional and defaults to none.
    /// </summary>
    void ReplaceSiteContextWithPlaceholder(CancellationToken cancellationToken = default(CancellationToken));

    /// <summary>
    /// The updated transformation is optional and defaults to null.
    /// </summary>
    void ReplacePlaceholderWithSiteContext(GlmSharp.mat4? updatedTransformation = null);

    void UpdateTerrain(IEnumerable<SiteContextTerrainSegment> terrainDelta);

    void UpdateSiteContextPlaceholderTransformation(GlmSharp.mat4 updatedPlaceholderSiteContextTransformation);

    Task<Eltador.RendererApi.BoundingBox> GetBoundingBoxAsync();

    void EnterInteractiveMode();

    void LeaveInteractiveMode();
}
