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

    // The servers' base addresses (each ending in '/'); the host points them elsewhere, e.g. at a local replacement.
    public string ApiBaseUrl { get; set; } = "https://api.bimtrackapp.co/";
    public string BcfBaseUrl { get; set; } = "https://bcfrestapi.bimtrackapp.co/bcf/";
    public string AuthBaseUrl { get; set; } = "https://auth.bimtrackapp.co/";
}
