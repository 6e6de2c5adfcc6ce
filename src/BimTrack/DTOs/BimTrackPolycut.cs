/*
 * Describes view clipping either as a plane, given by location and direction, or as a box, given
 * by center, rotation and size, all as Point3D.
 */
using System;

namespace Eltador.ViewModels.BimTrack.DTOs
{
    [Serializable]
    public class ClippingPlane
    {
        public Point3D Location { get; set; }

        public Point3D Direction { get; set; }
    }

    [Serializable]
    public class SectionBox
    {
        public Point3D Center { get; set; }

        public Point3D Rotation { get; set; }

        public Point3D Size { get; set; }
    }
}
