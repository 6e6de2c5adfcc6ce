/*
 * Declares the site context contract: CAD model outlines as lists of 2D points with bounds, a
 * controller that imports, removes and persists site context data and edits its transformation,
 * and document access that can be awaited. Import takes parameters, footprint bounds, document
 * access, progress reporting and a cancellation token. Transformation edits stay pending until
 * applied or discarded, and changes made in the renderer arrive through an event.
 */
using Eltador.Cad.Documents;
using Eltador.Progress;
using Eltador.RendererApi;
using Eltador.SiteContext;
using Eltador.SiteContext.DataTypes;
using GlmSharp;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using BoundingBox = Eltador.RendererApi.BoundingBox;

namespace Eltador.ViewModels.SiteContext;

/// <summary>
/// Each inner list is one outline of dvec2 points; Bounds can be set only at initialization.
/// </summary>
public interface ICadModelOutlines : IReadOnlyList<IReadOnlyList<dvec2>>
{
    BoundingBox Bounds { get; init; }
}

public interface ISiteContextController : INotifyPropertyChanged
{
    IReadOnlyCollection<SiteContextMetaData> LoadedMetaData { get; }
    bool TryLoadImportParameters(out SiteContextImportParameters importParameters);
    Task ImportSiteContextAsync(
        SiteContextImportParameters importParameters,
        BoundingBox footprintBounds,
        IDocumentAccess documentAccess,
        IProgressInfo progressInfo,
        CancellationToken cancellationToken = default);
    Task RemoveSiteContextAsync();
    SiteContextVisibility LoadVisibility();
    Task SaveVisibilityAsync(SiteContextVisibility visibility, bool terrainSynchronised);
    Task<ICadModelOutlines> LoadModelOutlinesAsync(CancellationToken cancellationToken = default);
    Task SaveTerrainAsync(IEnumerable<SiteContextTerrainSegment> terrainSegments);

    SiteContextInteractionTool ActiveTool { get; }
    bool IsTranslating { get; }
    GroupTranslationDirection TranslationDirection { get; set; }
    bool HasPendingTransformationChanges { get; }
    vec3 CadModelPivot { get; }

    Task EnterTransformationEditModeAsync(CancellationToken cancellationToken = default);
    void CancelOngoingTransformationOperation();
    mat4 GetEffectiveTransformation();
    void SetPendingTransformation(mat4 transformation);
    bool TrySwitchTool(SiteContextInteractionTool tool);

    /// <summary>
    /// Reports a change to the pending transformation made from the renderer, passing the new
    /// matrix.
    /// </summary>
    event EventHandler<mat4> PendingTransformationChangedByRenderer;

    Task ApplyTransformationChangesAsync();
    Task DiscardTransformationChangesAsync();
}

public interface IDocumentAccess
{
    ICadDocument Document { get; }
    /// <summary>
    /// Waits until Document can be used; the token lets the caller stop waiting.
    /// </summary>
    Task WaitForAccessibilityAsync(CancellationToken cancellationToken);
}
