using System;
using System.Linq;
using Eltador.RendererApi;

namespace Eltador.ViewModels.Collaboration;

/// <summary>
/// Provides services for synchronizing <see cref="IViewport"/> updates to the renderer.
/// </summary>
/// <param name="instance">The <see cref="IEltadorInstance"/> to sync <see cref="IViewport"/> changes to.</param>
public class RendererIssuesManager(IEltadorInstance instance)
{
    /// <summary>
    /// A viewport needs either an explicit position or a camera position to be placed in the
    /// renderer; GetEffectivePosition prefers Position.
    /// </summary>
    private static bool IsValid(IViewport viewport) => viewport.Position.HasValue || viewport.CameraPosition.HasValue;

    /// <summary>
    /// Annotations are keyed by the owning issue's id, so each issue has at most one annotation and
    /// removal works by that id alone.
    /// </summary>
    private static int GetOwnerId(IViewport viewport) => viewport.Owner.Id;

    /// <summary>
    /// Adds an annotation to the renderer for the provided <see cref="IViewport"/>.
    /// </summary>
    /// <param name="viewport">The <see cref="IViewport"/> to map to the renderer.</param>
    /// <returns><see langword="true"/> if the <paramref name="viewport"/> provided is valid and the annotation has been successfully created. Otherwise, <see langword="false"/> is returned.</returns>
    public bool Add(IViewport viewport)
    {
        if (!IsValid(viewport))
            return false;

        // The API scope is disposed when the method returns, so the annotation API must not be
        // kept beyond this call.
        using var scope = instance.BeginApiScope();

        if (scope.TryGetAnnotationApi(out var annotationApi))
            return annotationApi.AddAnnotation(ToAnnotation(viewport)) == EltadorResult.Success;

        return false;
    }

    private static Annotation ToAnnotation(IViewport viewport)
    {
        var localPosition = GetEffectivePosition(viewport);

        var color = viewport.Owner.State.Color;
        // Color channels are bytes, so dividing by 255 maps them into 0..1; for example red 255,
        // green 128, blue 0 becomes (1, 0.502, 0).
        var stateColor = new GlmSharp.vec3(color.Red, color.Green, color.Blue) / 255f;

        return new Annotation(GetOwnerId(viewport), localPosition, stateColor);
    }

    private static GlmSharp.vec3 GetEffectivePosition(IViewport viewport)
    {
        return viewport.Position ?? viewport.CameraPosition ?? throw new ArgumentException("Could not extract a position from the viewport");
    }

    /// <summary>
    /// Updates the associated renderer mappings with the <see cref="IViewport"/>.
    /// </summary>
    /// <param name="viewport">The <see cref="IViewport"/> to map to the renderer.</param>
    public void Update(IViewport viewport)
    {
        if (!IsValid(viewport))
            return;

        using var scope = instance.BeginApiScope();

        if (scope.TryGetAnnotationApi(out var annotationApi))
        {
            // Updating is done as remove then add because the annotation is replaced whole; the
            // result of AddAnnotation is ignored here, unlike in Add.
            annotationApi.RemoveAnnotation(GetOwnerId(viewport));
            annotationApi.AddAnnotation(ToAnnotation(viewport));
        }
    }

    /// <summary>
    /// Removes any annotations associated with the provided <paramref name="viewports"/>.
    /// </summary>
    /// <param name="viewports">The viewports to remove</param>
    public void Remove(params IViewport[] viewports)
    {
        Remove(viewports.Select(GetOwnerId).ToArray());
    }

    /// <summary>
    /// Removes any annotations associated with the provided <paramref name="ids"/>.
    /// </summary>
    /// <param name="ids">The viewport ids to remove.</param>
    public void Remove(params int[] ids)
    {
        // An empty call returns without opening an API scope.
        if (ids == null || !ids.Any())
            return;

        using var scope = instance.BeginApiScope();

        if (scope.TryGetAnnotationApi(out var annotationApi))
        {
            foreach (var id in ids)
                annotationApi.RemoveAnnotation(id);
        }
    }

    /// <summary>
    /// Removes all mappings from the renderer.
    /// </summary>
    public void Clear()
    {
        using var scope = instance.BeginApiScope();

        if(scope.TryGetAnnotationApi(out var annotationApi))
            annotationApi.RemoveAllAnnotations();
    }
}
