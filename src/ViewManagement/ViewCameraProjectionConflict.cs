/*
 * Records whether a view's camera projection clashes with another projection, carrying both
 * projection names only when it does.
 */
namespace Eltador.ViewModels.ViewManagement;

public class ViewCameraProjectionConflict
{
    /// <summary>
    /// Each access returns a new instance whose two projection names are null.
    /// </summary>
    public static ViewCameraProjectionConflict NoConflict => new ViewCameraProjectionConflict
    {
        HasConflict = false,
    };

    public bool HasConflict { get; private init; }

    public string? ViewCameraProjection { get; }
    public string? ConflictingCameraProjection { get; }

    public ViewCameraProjectionConflict(string viewCameraProjection, string conflictingCameraProjection)
    {
        ViewCameraProjection = viewCameraProjection;
        ConflictingCameraProjection = conflictingCameraProjection;

        HasConflict = true;
    }

    private ViewCameraProjectionConflict()
    {
    }
}
