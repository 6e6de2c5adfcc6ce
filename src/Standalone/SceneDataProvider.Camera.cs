using Eltador.Cad.Views;

namespace Eltador.ViewModels.Standalone
{
    public sealed partial class SceneDataProvider
    {
        /// <summary>
        /// A perspective camera keeps its field of view, converted from radians to degrees; an
        /// orthogonal camera has none and gets the default field of view.
        /// </summary>
        private static CameraData GetCameraData(Camera camera)
        {
            return new CameraData
            {
                Position = camera.Position,
                Orientation = camera.Orientation,
                FieldOfView = camera is PerspectiveCamera perspectiveCamera
                    ? Calculator.RadianToDegree(perspectiveCamera.FieldOfView)
                    : DefaultFieldOfView,
                IsOrthogonal = camera is OrthogonalCamera,
            };
        }
    }
}
