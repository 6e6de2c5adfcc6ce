using Eltador.BasicTypes;
using Eltador.RendererApi;

namespace Eltador.ViewModels.Renderer;

/// <summary>
/// Interprets renderer camera parameters whose fields are only valid where flagged in ActiveFields.
/// </summary>
public static class CameraParamsExtensions {
    /// <summary>
    /// Currently, this method infers the projection mode by checking certain values of a (pre-existing) eltador camera, based on legacy rules.
    /// </summary>
    public static bool TryGetProjectionMode(this EltadorAPI.CameraParams cameraParams,
                                            out ProjectionModes projectionMode) {
        projectionMode = default;

        // An explicit projection type takes priority; other projection types fall through to the
        // TwoPoint check below.
        if (cameraParams.ActiveFields.HasFlag(EltadorAPI.CameraFlags.ProjectionType)) {
            switch (cameraParams.ProjectionType) {
                case EltadorAPI.ProjectionType.Mono: {
                    // TwoPoint counts only when its field is flagged active; an unflagged TwoPoint
                    // value is ignored.
                    projectionMode = cameraParams.ActiveFields.HasFlag(EltadorAPI.CameraFlags.TwoPoint) &&
                                     cameraParams.TwoPoint
                                          ? ProjectionModes.TwoPoint
                                          : ProjectionModes.OnePoint;

                    return true;
                }

                case EltadorAPI.ProjectionType.Fisheye: {
                    projectionMode = ProjectionModes.Panorama;

                    return true;
                }
            }
        }

        // Without a usable projection type, the TwoPoint flag alone decides between one point and
        // two point.
        if (cameraParams.ActiveFields.HasFlag(EltadorAPI.CameraFlags.TwoPoint)) {
            projectionMode = cameraParams.TwoPoint
                                 ? ProjectionModes.TwoPoint
                                 : ProjectionModes.OnePoint;

            return true;
        }

        // False when neither field is active; projectionMode is then the default value.
        return false;
    }

    /// <summary>
    /// Returns a copy of the current <see cref="EltadorAPI.CameraParams"/> instance, but without defining the given fields dynamically via value set mask.
    /// </summary>
    public static EltadorAPI.CameraParams WithoutFields(this EltadorAPI.CameraParams camera, EltadorAPI.CameraFlags fieldsToExclude) {
        // CameraParams is copied on assignment here, so clearing fields leaves the caller's value
        // untouched.
        EltadorAPI.CameraParams copy = camera;
        copy.ClearFields(fieldsToExclude);

        return copy;
    }
}
