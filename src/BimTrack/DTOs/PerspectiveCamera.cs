using System;

namespace Eltador.ViewModels.BimTrack.DTOs
{
    [Serializable]
    public class PerspectiveCamera
    {
        public Point3D CameraPosition { get; set; }

        public Point3D CameraDirection { get; set; }

        public Point3D CameraUpVector { get; set; }

        /// <summary>
        /// This is non-nullable, so a missing value reads as 0, unlike the nullable Point3D axes.
        /// </summary>
        public double FieldOfView { get; set; }
    }
}
