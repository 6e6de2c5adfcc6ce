namespace Eltador.ViewModels.BimTrack;

/// <summary>
/// Identifies a BIM Track project: the hub it belongs to and the project's id in that hub.
/// </summary>
public sealed record BimTrackProjectId(string HubId, int Id)
{
    /// <summary>
    /// A project id is valid when it is set, names a hub and has a positive project id.
    /// </summary>
    public static bool IsValid(BimTrackProjectId? projectId) =>
        projectId != null && !string.IsNullOrEmpty(projectId.HubId) && projectId.Id > 0;
}
