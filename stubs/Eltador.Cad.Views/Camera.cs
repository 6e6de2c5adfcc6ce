// Stand-in for the CAD host program: the camera stored with a CAD view, and its conversion to the renderer's camera.
using Eltador.RendererApi;
using GlmSharp;

namespace Eltador.Cad.Views;

/// <summary>A CAD view's camera in world coordinates (metres, Z up).</summary>
public abstract record Camera
{
    public dvec3 Position { get; init; }
    /// <summary>Rotation from the camera's own axes to the world.</summary>
    public dquat Orientation { get; init; } = dquat.Identity;
}

public record PerspectiveCamera : Camera
{
    /// <summary>Vertical field of view in radians.</summary>
    public double FieldOfView { get; init; } = Math.PI / 3;
    /// <summary>Vertical lines stay vertical (two-point perspective).</summary>
    public bool IsTwoPointPerspective { get; init; }
}

public record OrthogonalCamera : Camera
{
    /// <summary>Visible area in metres around the camera axis: left, right, bottom, top.</summary>
    public dvec4 OrthoWindow { get; init; } = new dvec4(-5, 5, -5, 5);
}

/// <summary>Converts CAD cameras to the renderer's camera parameters and back.</summary>
public static class CameraConverter
{
    public static EltadorAPI.CameraParams ToCameraParams(Camera camera)
    {
        ArgumentNullException.ThrowIfNull(camera);
        var result = new EltadorAPI.CameraParams
        {
            Position = (vec3)camera.Position,
            Orientation = (quat)camera.Orientation,
        };

        switch (camera)
        {
            case OrthogonalCamera orthogonal:
                result.ProjectionType = EltadorAPI.ProjectionType.Orthographic;
                result.OrthoWindow = (vec4)orthogonal.OrthoWindow;
                break;
            case PerspectiveCamera perspective:
                result.ProjectionType = EltadorAPI.ProjectionType.Mono;
                result.TwoPoint = perspective.IsTwoPointPerspective;
                result.Fov = (float)perspective.FieldOfView;
                result.FovType = EltadorAPI.FovType.Vertical;
                break;
            default:
                throw new ArgumentException($"Unknown camera type {camera.GetType().Name}.", nameof(camera));
        }

        return result;
    }

    public static Camera FromCameraParams(EltadorAPI.CameraParams cameraParams)
    {
        var position = (dvec3)cameraParams.Position;
        var orientation = (dquat)cameraParams.Orientation;
        if (cameraParams.ProjectionType == EltadorAPI.ProjectionType.Orthographic)
        {
            return new OrthogonalCamera
            {
                Position = position,
                Orientation = orientation,
                OrthoWindow = (dvec4)cameraParams.OrthoWindow,
            };
        }

        double fov = cameraParams.ActiveFields.HasFlag(EltadorAPI.CameraFlags.Fov) ? cameraParams.Fov : Math.PI / 3;
        return new PerspectiveCamera
        {
            Position = position,
            Orientation = orientation,
            FieldOfView = fov,
            IsTwoPointPerspective = cameraParams.TwoPoint,
        };
    }
}
