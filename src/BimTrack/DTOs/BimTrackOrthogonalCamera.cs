/*
 * Describes an orthogonal view camera. Axis values are nullable, so missing coordinates stay null.
 */
using System;

namespace Eltador.ViewModels.BimTrack.DTOs
{
    [Serializable]
    public class OrthogonalCamera
    {
        public Point3D CameraPosition { get; set; }

        public Point3D Point3D { get; set; }

        /// <summary>
        /// Reads and writes Point3D, so both names hold one value; if the JSON carries both, the
        /// one read last wins.
        /// </summary>
        public Point3D CameraDirection { get { return Point3D; } set { Point3D = value; } }

        public Point3D CameraUpVector { get; set; }

        public double? ViewToWorldScale { get; set; }

        public double? Height { get; set; }

        public double? Width { get; set; }
    }

    [Serializable]
    public class Point3D
    {
        public float? X { get; set; }

        public float? Y { get; set; }

        public float? Z { get; set; }
    }
}
