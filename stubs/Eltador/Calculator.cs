// Replacement for the maker's base library (namespace Eltador): Calculator (angles, fields of view, camera orientations) and MathD.
// The renderer's camera looks along its local -z axis with +y up: forward = q * (0, 0, -1), up = q * (0, 1, 0);
// yaw turns about the up (y) axis, pitch about the right (x) axis, roll about the view axis: q = Ry(yaw) * Rx(pitch) * Rz(roll).
using GlmSharp;

namespace Eltador
{
    public static class MathD
    {
        public const double Pi = Math.PI;
        public const double TwoPi = 2 * Math.PI;
        public const double HalfPi = Math.PI / 2;
    }

    public static class Calculator
    {
        private const double DegreesPerRadian = 180.0 / Math.PI;

        public static double RadianToDegree(double radians) => radians * DegreesPerRadian;

        public static float RadianToDegree(float radians) => (float)(radians * DegreesPerRadian);

        public static double DegreeToRadian(double degrees) => degrees / DegreesPerRadian;

        public static float DegreeToRadian(float degrees) => (float)(degrees / DegreesPerRadian);

        /// <summary>The angle in degrees brought into [0, 360).</summary>
        public static double NormalizeDegree(double degrees)
        {
            var result = degrees % 360.0;
            if (result < 0) result += 360.0;
            return result >= 360.0 ? 0.0 : result;
        }

        /// <summary>Horizontal field of view (radians) of a vertical one for the aspect ratio (width / height).</summary>
        public static double FovVerticalToHorizontal(double verticalFov, double aspectRatio)
            => 2.0 * Math.Atan(Math.Tan(verticalFov / 2.0) * aspectRatio);

        /// <summary>Vertical field of view (radians) of a horizontal one for the aspect ratio (width / height).</summary>
        public static double FovHorizontalToVertical(double horizontalFov, double aspectRatio)
            => 2.0 * Math.Atan(Math.Tan(horizontalFov / 2.0) / aspectRatio);

        /// <summary>The orientation with the yaw, pitch and roll (radians): q = Ry(yaw) * Rx(pitch) * Rz(roll).</summary>
        public static dquat FromEulerAngles(double yaw, double pitch, double roll)
            => dquat.FromAxisAngle(yaw, dvec3.UnitY) * dquat.FromAxisAngle(pitch, dvec3.UnitX) * dquat.FromAxisAngle(roll, dvec3.UnitZ);

        /// <summary>
        /// Yaw, pitch and roll (radians) of the orientation, the inverse of <see cref="FromEulerAngles"/>. When the view
        /// is (within <paramref name="epsilon"/>) straight up or down, the roll is 0 and the whole turn goes to the yaw.
        /// </summary>
        public static void ExtractEulerAngles(dquat orientation, out double yaw, out double pitch, out double roll, double epsilon = 1e-6)
        {
            var m = orientation.Normalized.ToMat3;
            // m[column, row]; R = Ry * Rx * Rz gives R(1,2) = -sin(pitch), R(0,2) = sin(yaw)cos(pitch), R(2,2) = cos(yaw)cos(pitch),
            // R(1,0) = cos(pitch)sin(roll), R(1,1) = cos(pitch)cos(roll)   (row, column)
            var r12 = m.m21;
            pitch = Math.Asin(Math.Clamp(-r12, -1.0, 1.0));
            if (Math.Cos(pitch) > epsilon)
            {
                yaw = Math.Atan2(m.m20, m.m22);
                roll = Math.Atan2(m.m01, m.m11);
            }
            else
            {
                roll = 0;
                yaw = Math.Atan2(-m.m02, m.m00);
            }
        }

        /// <summary>The direction the orientation looks at (its local -z axis).</summary>
        public static vec3 ForwardFromQuat(quat orientation) => orientation * new vec3(0, 0, -1);

        public static dvec3 ForwardFromQuat(dquat orientation) => orientation * new dvec3(0, 0, -1);

        /// <summary>The up direction of the orientation (its local +y axis).</summary>
        public static vec3 UpFromQuat(quat orientation) => orientation * vec3.UnitY;

        public static dvec3 UpFromQuat(dquat orientation) => orientation * dvec3.UnitY;

        /// <summary>
        /// The orientation that looks along <paramref name="forward"/> with <paramref name="up"/> as near to its up direction as
        /// possible (the inverse of <see cref="ForwardFromQuat(dquat)"/> and <see cref="UpFromQuat(dquat)"/>).
        /// </summary>
        public static dquat ForwardUpRotation(dvec3 forward, dvec3 up)
        {
            var f = forward.NormalizedSafe;
            if (f == dvec3.Zero) return dquat.Identity;
            var right = dvec3.Cross(f, up);
            if (right.LengthSqr < 1e-20)
            {
                // up parallel to forward: take any perpendicular right vector
                right = dvec3.Cross(f, Math.Abs(f.y) < 0.9 ? dvec3.UnitY : dvec3.UnitX);
            }
            right = right.Normalized;
            var trueUp = dvec3.Cross(right, f);
            return new dquat(new dmat3(right, trueUp, -f)).Normalized;
        }
    }
}
