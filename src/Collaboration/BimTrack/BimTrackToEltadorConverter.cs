/*
 * Converts BimTrack viewpoint data to renderer vectors and back, and maps numeric ids to guids.
 * Points and directions swap Y and Z, negate the resulting third axis and pass through the shared
 * IssueTransformation; the reverse path undoes these steps in the opposite order.
 */
using System;
using GlmSharp;
using Eltador.ViewModels.BimTrack.DTOs;

namespace Eltador.ViewModels.Collaboration.BimTrack
{
    public static class BimTrackToEltadorConverter
    {
        public static BimTrackViewport ConvertToBimTrackViewport(Viewpoint dto, BimTrackIssue owner)
        {
            return new BimTrackViewport(dto, owner);
        }

        /// <summary>
        /// Multiplied component-wise, this negates only the third component after the Y and Z swap.
        /// </summary>
        private static readonly vec4 AxisConversionVector = new vec4(1, 1, -1, 1);

        /// <summary>
        /// Static and settable, so changing it affects every later conversion in both directions;
        /// if it changes between import and export, values will not round-trip.
        /// </summary>
        public static mat4 IssueTransformation { get; set; } = mat4.Identity;


        /// <summary>
        /// Copies the long's eight BitConverter bytes into the first half of an otherwise zero
        /// guid. On a little-endian machine, 5 becomes 00000005-0000-0000-0000-000000000000, and
        /// GuidToId reads back the same eight bytes.
        /// </summary>
        public static Guid IdToGuid(long value)
        {
            byte[] bytes = new byte[16];
            BitConverter.GetBytes(value).CopyTo(bytes, 0);
            return new Guid(bytes);
        }

        public static long GuidToId(Guid guid)
        {
            return BitConverter.ToInt64(guid.ToByteArray(), 0);
        }

        /// <summary>
        /// The up vector is passed as the first argument and the negated view direction as the
        /// second; QuatToPoint3Ds recovers both from those axes.
        /// </summary>
        public static (vec3 Position, quat Orientation) ToEltadorTransform(Point3D position, Point3D direction, Point3D up)
        {
            vec3 viewpointPosition = Point3DToVec3(position);
            vec3 upEltadorOrientation = Direction3DToVec3(up);
            vec3 directionEltadorOrientation = -Direction3DToVec3(direction);

            quat eltadorViewpointOrientation = (quat)Calculator.ForwardUpRotation((dvec3)upEltadorOrientation, (dvec3)directionEltadorOrientation);

            return (viewpointPosition, eltadorViewpointOrientation);
        }

        public static (Point3D Direction, Point3D Up) QuatToPoint3Ds(quat q)
        {
            // Inverse of ToEltadorTransform: the renderer's up axis gives the view direction
            // (negated) and its forward axis gives the up vector.
            Point3D directionBimTrackOrientation = Vec3ToDirection3D(-Calculator.UpFromQuat(q));
            Point3D upBimTrackOrientation = Vec3ToDirection3D(Calculator.ForwardFromQuat(q));

            return (directionBimTrackOrientation, upBimTrackOrientation);
        }

        /// <summary>
        /// A w of 1 makes the point pick up IssueTransformation's translation, while directions use
        /// w 0 and ignore it. With the identity matrix, BimTrack (1, 2, 3) becomes (1, 3, -2).
        /// </summary>
        public static vec3 Point3DToVec3(Point3D point)
        {
            return TransformToEltador(new vec4(ToVec3(point), 1));
        }

        private static vec3 Direction3DToVec3(Point3D point)
        {
            return TransformToEltador(new vec4(ToVec3(point), 0));
        }

        private static vec3 TransformToEltador(vec4 vector)
        {
            return (IssueTransformation * vector * AxisConversionVector).xyz;
        }

        public static Point3D Vec3ToPoint3D(vec3 vector)
        {
            return TransformToBimtrack(new vec4(vector, 1));
        }

        private static Point3D Vec3ToDirection3D(vec3 vector)
        {
            return TransformToBimtrack(new vec4(vector, 0));
        }

        private static Point3D TransformToBimtrack(vec4 vector)
        {
            // Reverse order of TransformToEltador: flip first, then the inverse matrix, so a
            // round trip returns the input.
            vector = vector * AxisConversionVector;
            return (IssueTransformation.Inverse * vector).ToPoint3D();
        }

        private static vec3 ToVec3(this Point3D point)
        {
            // Missing coordinates become 0, and Y and Z swap places, so (1, 2, 3) gives (1, 3, 2).
            return new vec3(point.X.GetValueOrDefault(), point.Z.GetValueOrDefault(), point.Y.GetValueOrDefault());
        }

        private static Point3D ToPoint3D(this vec4 vector)
        {
            // Undoes the swap in ToVec3, so (1, 3, 2) turns back into X 1, Y 2, Z 3.
            return new Point3D
            {
                X = vector.x,
                Y = vector.z,
                Z = vector.y
            };
        }
    }
}
