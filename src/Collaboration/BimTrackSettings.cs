using GlmSharp;

namespace Eltador.ViewModels.Collaboration;

/// <summary>
/// A zero-filled matrix collapses every point to the origin, so the property starts as the
/// identity.
/// </summary>
public class BimTrackSettings
{
    // Don't use default(dmat4), or any other zero-initialized matrix, as the identity transform.
    public dmat4 IssueTransform { get; set; } = dmat4.Identity;
}
