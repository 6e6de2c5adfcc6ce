// Replacement for the third-party library GlmSharp (not served): quaternions (quat, dquat) and column-major matrices (mat3, mat4, dmat3, dmat4); fields mCR are column C, row R, and mat * vec multiplies a column vector.
using System.Collections;
using System.Globalization;

namespace GlmSharp
{
    /// <summary>A rotation quaternion of float (x, y, z imaginary parts, w real part).</summary>
    [Serializable]
    public partial struct quat : IReadOnlyList<float>, IEquatable<quat>
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public quat(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public quat(vec3 v, float s) : this(v.x, v.y, v.z, s)
        {
        }

        public quat(IReadOnlyList<float> v) : this(v[0], v[1], v[2], v[3])
        {
        }

        public quat(float[] v) : this((IReadOnlyList<float>)v)
        {
        }

        /// <summary>The rotation by the Euler angles (radians): about x (pitch), then y (yaw), then z (roll), as x-y-z half-angle product.</summary>
        public quat(vec3 eulerAngle)
        {
            var c = new vec3(MathF.Cos(eulerAngle.x * 0.5f), MathF.Cos(eulerAngle.y * 0.5f), MathF.Cos(eulerAngle.z * 0.5f));
            var s = new vec3(MathF.Sin(eulerAngle.x * 0.5f), MathF.Sin(eulerAngle.y * 0.5f), MathF.Sin(eulerAngle.z * 0.5f));
            w = c.x * c.y * c.z + s.x * s.y * s.z;
            x = s.x * c.y * c.z - c.x * s.y * s.z;
            y = c.x * s.y * c.z + s.x * c.y * s.z;
            z = c.x * c.y * s.z - s.x * s.y * c.z;
        }

        /// <summary>The rotation of a (pure rotation) matrix.</summary>
        public quat(mat3 m)
        {
            var trace = m.m00 + m.m11 + m.m22;
            if (trace > 0f)
            {
                var s = MathF.Sqrt(trace + 1f) * 2f;
                w = s / 4;
                x = (m.m12 - m.m21) / s;
                y = (m.m20 - m.m02) / s;
                z = (m.m01 - m.m10) / s;
            }
            else if (m.m00 > m.m11 && m.m00 > m.m22)
            {
                var s = MathF.Sqrt(1f + m.m00 - m.m11 - m.m22) * 2f;
                w = (m.m12 - m.m21) / s;
                x = s / 4;
                y = (m.m10 + m.m01) / s;
                z = (m.m20 + m.m02) / s;
            }
            else if (m.m11 > m.m22)
            {
                var s = MathF.Sqrt(1f + m.m11 - m.m00 - m.m22) * 2f;
                w = (m.m20 - m.m02) / s;
                x = (m.m10 + m.m01) / s;
                y = s / 4;
                z = (m.m21 + m.m12) / s;
            }
            else
            {
                var s = MathF.Sqrt(1f + m.m22 - m.m00 - m.m11) * 2f;
                w = (m.m01 - m.m10) / s;
                x = (m.m20 + m.m02) / s;
                y = (m.m21 + m.m12) / s;
                z = s / 4;
            }
        }

        public quat(mat4 m) : this(new mat3(m))
        {
        }

        public static quat Identity => new quat(0f, 0f, 0f, 1f);
        public static quat Zero => new quat(0f, 0f, 0f, 0f);

        public float this[int index]
        {
            get => index switch { 0 => x, 1 => y, 2 => z, 3 => w, _ => throw new ArgumentOutOfRangeException(nameof(index)) };
            set
            {
                switch (index)
                {
                    case 0: x = value; break;
                    case 1: y = value; break;
                    case 2: z = value; break;
                    case 3: w = value; break;
                    default: throw new ArgumentOutOfRangeException(nameof(index));
                }
            }
        }

        public int Count => 4;
        public float[] Values => new[] { x, y, z, w };
        public float[] ToArray() => Values;
        public IEnumerator<float> GetEnumerator()
        {
            yield return x;
            yield return y;
            yield return z;
            yield return w;
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public vec3 xyz => new vec3(x, y, z);
        public float LengthSqr => x * x + y * y + z * z + w * w;
        public float Length => MathF.Sqrt(LengthSqr);
        public quat Normalized => this / Length;
        public quat Conjugate => new quat(-x, -y, -z, w);
        public quat Inverse => Conjugate / LengthSqr;

        /// <summary>Rotation angle in radians.</summary>
        public float Angle => MathF.Acos(Math.Clamp(w, -1f, 1f)) * 2f;

        /// <summary>Rotation axis (unit length; x axis for the identity).</summary>
        public vec3 Axis
        {
            get
            {
                var s = 1f - w * w;
                if (s <= 0f) return vec3.UnitX;
                var inv = 1f / MathF.Sqrt(s);
                return new vec3(x * inv, y * inv, z * inv);
            }
        }

        /// <summary>Euler angles in radians (pitch about x, yaw about y, roll about z), the inverse of the Euler-angle constructor.</summary>
        public vec3 EulerAngles
        {
            get
            {
                var pitch = MathF.Atan2(2f * (y * z + w * x), w * w - x * x - y * y + z * z);
                var yaw = MathF.Asin(Math.Clamp(-2f * (x * z - w * y), -1f, 1f));
                var roll = MathF.Atan2(2f * (x * y + w * z), w * w + x * x - y * y - z * z);
                return new vec3(pitch, yaw, roll);
            }
        }

        public mat3 ToMat3
        {
            get
            {
                var xx = x * x; var yy = y * y; var zz = z * z;
                var xz = x * z; var xy = x * y; var yz = y * z;
                var wx = w * x; var wy = w * y; var wz = w * z;
                return new mat3(
                    1f - 2f * (yy + zz), 2f * (xy + wz), 2f * (xz - wy),
                    2f * (xy - wz), 1f - 2f * (xx + zz), 2f * (yz + wx),
                    2f * (xz + wy), 2f * (yz - wx), 1f - 2f * (xx + yy));
            }
        }

        public mat4 ToMat4 => new mat4(ToMat3);

        /// <summary>Rotation by <paramref name="angle"/> radians about <paramref name="axis"/>.</summary>
        public static quat FromAxisAngle(float angle, vec3 axis)
        {
            var n = axis.Normalized;
            var s = MathF.Sin(angle * 0.5f);
            return new quat(n.x * s, n.y * s, n.z * s, MathF.Cos(angle * 0.5f));
        }

        public quat Rotated(float angle, vec3 axis) => this * FromAxisAngle(angle, axis);

        public static float Dot(quat l, quat r) => l.x * r.x + l.y * r.y + l.z * r.z + l.w * r.w;

        /// <summary>Spherical interpolation from <paramref name="a"/> to <paramref name="b"/>.</summary>
        public static quat SLerp(quat a, quat b, float t)
        {
            var cos = Dot(a, b);
            if (cos < 0f) { b = -b; cos = -cos; }
            if (cos > 1f - (float)1e-6) return (a + (b - a) * t).Normalized;
            var angle = MathF.Acos(cos);
            return (a * MathF.Sin((1f - t) * angle) + b * MathF.Sin(t * angle)) / MathF.Sin(angle);
        }

        public static quat operator *(quat p, quat q)
            => new quat(
                p.w * q.x + p.x * q.w + p.y * q.z - p.z * q.y,
                p.w * q.y + p.y * q.w + p.z * q.x - p.x * q.z,
                p.w * q.z + p.z * q.w + p.x * q.y - p.y * q.x,
                p.w * q.w - p.x * q.x - p.y * q.y - p.z * q.z);

        /// <summary>Rotates the vector.</summary>
        public static vec3 operator *(quat q, vec3 v)
        {
            var qv = new vec3(q.x, q.y, q.z);
            var uv = vec3.Cross(qv, v);
            var uuv = vec3.Cross(qv, uv);
            return v + ((uv * q.w) + uuv) * 2f;
        }

        public static vec4 operator *(quat q, vec4 v) => new vec4(q * new vec3(v.x, v.y, v.z), v.w);
        public static quat operator *(quat q, float s) => new quat(q.x * s, q.y * s, q.z * s, q.w * s);
        public static quat operator *(float s, quat q) => q * s;
        public static quat operator /(quat q, float s) => new quat(q.x / s, q.y / s, q.z / s, q.w / s);
        public static quat operator +(quat a, quat b) => new quat(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
        public static quat operator -(quat a, quat b) => new quat(a.x - b.x, a.y - b.y, a.z - b.z, a.w - b.w);
        public static quat operator -(quat q) => new quat(-q.x, -q.y, -q.z, -q.w);
        public static bool operator ==(quat l, quat r) => l.x == r.x && l.y == r.y && l.z == r.z && l.w == r.w;
        public static bool operator !=(quat l, quat r) => !(l == r);
        public static explicit operator float[](quat v) => v.Values;
        public static explicit operator quat(dquat v) => new quat((float)v.x, (float)v.y, (float)v.z, (float)v.w);

        public bool Equals(quat other) => x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z) && w.Equals(other.w);
        public override bool Equals(object? obj) => obj is quat other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
        public override string ToString() => string.Join(", ", x.ToString(CultureInfo.InvariantCulture), y.ToString(CultureInfo.InvariantCulture), z.ToString(CultureInfo.InvariantCulture), w.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>A rotation quaternion of double (x, y, z imaginary parts, w real part).</summary>
    [Serializable]
    public partial struct dquat : IReadOnlyList<double>, IEquatable<dquat>
    {
        public double x;
        public double y;
        public double z;
        public double w;

        public dquat(double x, double y, double z, double w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public dquat(dvec3 v, double s) : this(v.x, v.y, v.z, s)
        {
        }

        public dquat(IReadOnlyList<double> v) : this(v[0], v[1], v[2], v[3])
        {
        }

        public dquat(double[] v) : this((IReadOnlyList<double>)v)
        {
        }

        /// <summary>The rotation by the Euler angles (radians): about x (pitch), then y (yaw), then z (roll), as x-y-z half-angle product.</summary>
        public dquat(dvec3 eulerAngle)
        {
            var c = new dvec3(Math.Cos(eulerAngle.x * 0.5), Math.Cos(eulerAngle.y * 0.5), Math.Cos(eulerAngle.z * 0.5));
            var s = new dvec3(Math.Sin(eulerAngle.x * 0.5), Math.Sin(eulerAngle.y * 0.5), Math.Sin(eulerAngle.z * 0.5));
            w = c.x * c.y * c.z + s.x * s.y * s.z;
            x = s.x * c.y * c.z - c.x * s.y * s.z;
            y = c.x * s.y * c.z + s.x * c.y * s.z;
            z = c.x * c.y * s.z - s.x * s.y * c.z;
        }

        /// <summary>The rotation of a (pure rotation) matrix.</summary>
        public dquat(dmat3 m)
        {
            var trace = m.m00 + m.m11 + m.m22;
            if (trace > 0.0)
            {
                var s = Math.Sqrt(trace + 1.0) * 2.0;
                w = s / 4;
                x = (m.m12 - m.m21) / s;
                y = (m.m20 - m.m02) / s;
                z = (m.m01 - m.m10) / s;
            }
            else if (m.m00 > m.m11 && m.m00 > m.m22)
            {
                var s = Math.Sqrt(1.0 + m.m00 - m.m11 - m.m22) * 2.0;
                w = (m.m12 - m.m21) / s;
                x = s / 4;
                y = (m.m10 + m.m01) / s;
                z = (m.m20 + m.m02) / s;
            }
            else if (m.m11 > m.m22)
            {
                var s = Math.Sqrt(1.0 + m.m11 - m.m00 - m.m22) * 2.0;
                w = (m.m20 - m.m02) / s;
                x = (m.m10 + m.m01) / s;
                y = s / 4;
                z = (m.m21 + m.m12) / s;
            }
            else
            {
                var s = Math.Sqrt(1.0 + m.m22 - m.m00 - m.m11) * 2.0;
                w = (m.m01 - m.m10) / s;
                x = (m.m20 + m.m02) / s;
                y = (m.m21 + m.m12) / s;
                z = s / 4;
            }
        }

        public dquat(dmat4 m) : this(new dmat3(m))
        {
        }

        public static dquat Identity => new dquat(0.0, 0.0, 0.0, 1.0);
        public static dquat Zero => new dquat(0.0, 0.0, 0.0, 0.0);

        public double this[int index]
        {
            get => index switch { 0 => x, 1 => y, 2 => z, 3 => w, _ => throw new ArgumentOutOfRangeException(nameof(index)) };
            set
            {
                switch (index)
                {
                    case 0: x = value; break;
                    case 1: y = value; break;
                    case 2: z = value; break;
                    case 3: w = value; break;
                    default: throw new ArgumentOutOfRangeException(nameof(index));
                }
            }
        }

        public int Count => 4;
        public double[] Values => new[] { x, y, z, w };
        public double[] ToArray() => Values;
        public IEnumerator<double> GetEnumerator()
        {
            yield return x;
            yield return y;
            yield return z;
            yield return w;
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public dvec3 xyz => new dvec3(x, y, z);
        public double LengthSqr => x * x + y * y + z * z + w * w;
        public double Length => Math.Sqrt(LengthSqr);
        public dquat Normalized => this / Length;
        public dquat Conjugate => new dquat(-x, -y, -z, w);
        public dquat Inverse => Conjugate / LengthSqr;

        /// <summary>Rotation angle in radians.</summary>
        public double Angle => Math.Acos(Math.Clamp(w, -1.0, 1.0)) * 2.0;

        /// <summary>Rotation axis (unit length; x axis for the identity).</summary>
        public dvec3 Axis
        {
            get
            {
                var s = 1.0 - w * w;
                if (s <= 0.0) return dvec3.UnitX;
                var inv = 1.0 / Math.Sqrt(s);
                return new dvec3(x * inv, y * inv, z * inv);
            }
        }

        /// <summary>Euler angles in radians (pitch about x, yaw about y, roll about z), the inverse of the Euler-angle constructor.</summary>
        public dvec3 EulerAngles
        {
            get
            {
                var pitch = Math.Atan2(2.0 * (y * z + w * x), w * w - x * x - y * y + z * z);
                var yaw = Math.Asin(Math.Clamp(-2.0 * (x * z - w * y), -1.0, 1.0));
                var roll = Math.Atan2(2.0 * (x * y + w * z), w * w + x * x - y * y - z * z);
                return new dvec3(pitch, yaw, roll);
            }
        }

        public dmat3 ToMat3
        {
            get
            {
                var xx = x * x; var yy = y * y; var zz = z * z;
                var xz = x * z; var xy = x * y; var yz = y * z;
                var wx = w * x; var wy = w * y; var wz = w * z;
                return new dmat3(
                    1.0 - 2.0 * (yy + zz), 2.0 * (xy + wz), 2.0 * (xz - wy),
                    2.0 * (xy - wz), 1.0 - 2.0 * (xx + zz), 2.0 * (yz + wx),
                    2.0 * (xz + wy), 2.0 * (yz - wx), 1.0 - 2.0 * (xx + yy));
            }
        }

        public dmat4 ToMat4 => new dmat4(ToMat3);

        /// <summary>Rotation by <paramref name="angle"/> radians about <paramref name="axis"/>.</summary>
        public static dquat FromAxisAngle(double angle, dvec3 axis)
        {
            var n = axis.Normalized;
            var s = Math.Sin(angle * 0.5);
            return new dquat(n.x * s, n.y * s, n.z * s, Math.Cos(angle * 0.5));
        }

        public dquat Rotated(double angle, dvec3 axis) => this * FromAxisAngle(angle, axis);

        public static double Dot(dquat l, dquat r) => l.x * r.x + l.y * r.y + l.z * r.z + l.w * r.w;

        /// <summary>Spherical interpolation from <paramref name="a"/> to <paramref name="b"/>.</summary>
        public static dquat SLerp(dquat a, dquat b, double t)
        {
            var cos = Dot(a, b);
            if (cos < 0.0) { b = -b; cos = -cos; }
            if (cos > 1.0 - (double)1e-6) return (a + (b - a) * t).Normalized;
            var angle = Math.Acos(cos);
            return (a * Math.Sin((1.0 - t) * angle) + b * Math.Sin(t * angle)) / Math.Sin(angle);
        }

        public static dquat operator *(dquat p, dquat q)
            => new dquat(
                p.w * q.x + p.x * q.w + p.y * q.z - p.z * q.y,
                p.w * q.y + p.y * q.w + p.z * q.x - p.x * q.z,
                p.w * q.z + p.z * q.w + p.x * q.y - p.y * q.x,
                p.w * q.w - p.x * q.x - p.y * q.y - p.z * q.z);

        /// <summary>Rotates the vector.</summary>
        public static dvec3 operator *(dquat q, dvec3 v)
        {
            var qv = new dvec3(q.x, q.y, q.z);
            var uv = dvec3.Cross(qv, v);
            var uuv = dvec3.Cross(qv, uv);
            return v + ((uv * q.w) + uuv) * 2.0;
        }

        public static dvec4 operator *(dquat q, dvec4 v) => new dvec4(q * new dvec3(v.x, v.y, v.z), v.w);
        public static dquat operator *(dquat q, double s) => new dquat(q.x * s, q.y * s, q.z * s, q.w * s);
        public static dquat operator *(double s, dquat q) => q * s;
        public static dquat operator /(dquat q, double s) => new dquat(q.x / s, q.y / s, q.z / s, q.w / s);
        public static dquat operator +(dquat a, dquat b) => new dquat(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
        public static dquat operator -(dquat a, dquat b) => new dquat(a.x - b.x, a.y - b.y, a.z - b.z, a.w - b.w);
        public static dquat operator -(dquat q) => new dquat(-q.x, -q.y, -q.z, -q.w);
        public static bool operator ==(dquat l, dquat r) => l.x == r.x && l.y == r.y && l.z == r.z && l.w == r.w;
        public static bool operator !=(dquat l, dquat r) => !(l == r);
        public static explicit operator double[](dquat v) => v.Values;
        public static explicit operator dquat(quat v) => new dquat((double)v.x, (double)v.y, (double)v.z, (double)v.w);

        public bool Equals(dquat other) => x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z) && w.Equals(other.w);
        public override bool Equals(object? obj) => obj is dquat other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
        public override string ToString() => string.Join(", ", x.ToString(CultureInfo.InvariantCulture), y.ToString(CultureInfo.InvariantCulture), z.ToString(CultureInfo.InvariantCulture), w.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>A column-major 3x3 matrix of float: m{column}{row}; enumerates column by column.</summary>
    [Serializable]
    public partial struct mat3 : IReadOnlyList<float>, IEquatable<mat3>
    {
        public float m00;
        public float m01;
        public float m02;
        public float m10;
        public float m11;
        public float m12;
        public float m20;
        public float m21;
        public float m22;

        /// <summary>From the components, column by column.</summary>
        public mat3(float m00, float m01, float m02, float m10, float m11, float m12, float m20, float m21, float m22)
        {
            this.m00 = m00;
            this.m01 = m01;
            this.m02 = m02;
            this.m10 = m10;
            this.m11 = m11;
            this.m12 = m12;
            this.m20 = m20;
            this.m21 = m21;
            this.m22 = m22;
        }

        /// <summary>From the columns.</summary>
        public mat3(vec3 c0, vec3 c1, vec3 c2)
        {
            m00 = c0.x;
            m01 = c0.y;
            m02 = c0.z;
            m10 = c1.x;
            m11 = c1.y;
            m12 = c1.z;
            m20 = c2.x;
            m21 = c2.y;
            m22 = c2.z;
        }

        /// <summary>The upper-left 3x3 part of the 4x4 matrix.</summary>
        public mat3(mat4 m) : this(m.m00, m.m01, m.m02, m.m10, m.m11, m.m12, m.m20, m.m21, m.m22)
        {
        }

        public mat3(dmat4 m) : this((float)m.m00, (float)m.m01, (float)m.m02, (float)m.m10, (float)m.m11, (float)m.m12, (float)m.m20, (float)m.m21, (float)m.m22)
        {
        }

        public mat3(IReadOnlyList<float> values)
        {
            m00 = values[0];
            m01 = values[1];
            m02 = values[2];
            m10 = values[3];
            m11 = values[4];
            m12 = values[5];
            m20 = values[6];
            m21 = values[7];
            m22 = values[8];
        }

        public mat3(float[] values) : this((IReadOnlyList<float>)values)
        {
        }

        public static mat3 Identity => new mat3(1f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f);
        public static mat3 Zero => new mat3(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f);

        public vec3 Column0
        {
            get => new vec3(m00, m01, m02);
            set
            {
                m00 = value.x;
                m01 = value.y;
                m02 = value.z;
            }
        }
        public vec3 Column1
        {
            get => new vec3(m10, m11, m12);
            set
            {
                m10 = value.x;
                m11 = value.y;
                m12 = value.z;
            }
        }
        public vec3 Column2
        {
            get => new vec3(m20, m21, m22);
            set
            {
                m20 = value.x;
                m21 = value.y;
                m22 = value.z;
            }
        }
        public vec3 Row0 => new vec3(m00, m10, m20);
        public vec3 Row1 => new vec3(m01, m11, m21);
        public vec3 Row2 => new vec3(m02, m12, m22);

        public float this[int column, int row]
        {
            get => this[column * 3 + row];
            set => this[column * 3 + row] = value;
        }

        public float this[int index]
        {
            get => index switch
            {
                0 => m00,
                1 => m01,
                2 => m02,
                3 => m10,
                4 => m11,
                5 => m12,
                6 => m20,
                7 => m21,
                8 => m22,
                _ => throw new ArgumentOutOfRangeException(nameof(index)),
            };
            set
            {
                switch (index)
                {
                    case 0: m00 = value; break;
                    case 1: m01 = value; break;
                    case 2: m02 = value; break;
                    case 3: m10 = value; break;
                    case 4: m11 = value; break;
                    case 5: m12 = value; break;
                    case 6: m20 = value; break;
                    case 7: m21 = value; break;
                    case 8: m22 = value; break;
                    default: throw new ArgumentOutOfRangeException(nameof(index));
                }
            }
        }

        public int Count => 9;
        /// <summary>The components column by column.</summary>
        public float[] Values1D => new[] { m00, m01, m02, m10, m11, m12, m20, m21, m22 };
        public float[] ToArray() => Values1D;
        /// <summary>The components as [column, row].</summary>
        public float[,] Values
        {
            get
            {
                var values = new float[3, 3];
                for (var i = 0; i < 9; i++) values[i / 3, i % 3] = this[i];
                return values;
            }
        }
        public IEnumerator<float> GetEnumerator()
        {
            yield return m00;
            yield return m01;
            yield return m02;
            yield return m10;
            yield return m11;
            yield return m12;
            yield return m20;
            yield return m21;
            yield return m22;
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public mat3 Transposed => new mat3(m00, m10, m20, m01, m11, m21, m02, m12, m22);
        public float Determinant
        {
            get
            {
                var a = ToRows();
                float det = 1f;
                for (var i = 0; i < 3; i++)
                {
                    var pivot = i;
                    for (var k = i + 1; k < 3; k++) if (Math.Abs(a[k, i]) > Math.Abs(a[pivot, i])) pivot = k;
                    if (a[pivot, i] == 0f) return 0f;
                    if (pivot != i) { SwapRows(a, pivot, i); det = -det; }
                    det *= a[i, i];
                    for (var k = i + 1; k < 3; k++)
                    {
                        var factor = a[k, i] / a[i, i];
                        for (var j = i; j < 3; j++) a[k, j] -= factor * a[i, j];
                    }
                }
                return det;
            }
        }

        /// <summary>The inverse matrix (Gauss-Jordan with partial pivoting); all components NaN when singular.</summary>
        public mat3 Inverse
        {
            get
            {
                var a = ToRows();
                var inv = Identity.ToRows();
                for (var i = 0; i < 3; i++)
                {
                    var pivot = i;
                    for (var k = i + 1; k < 3; k++) if (Math.Abs(a[k, i]) > Math.Abs(a[pivot, i])) pivot = k;
                    if (a[pivot, i] == 0f) return new mat3(float.NaN);
                    SwapRows(a, pivot, i);
                    SwapRows(inv, pivot, i);
                    var p = a[i, i];
                    for (var j = 0; j < 3; j++) { a[i, j] /= p; inv[i, j] /= p; }
                    for (var k = 0; k < 3; k++)
                    {
                        if (k == i) continue;
                        var factor = a[k, i];
                        if (factor == 0f) continue;
                        for (var j = 0; j < 3; j++) { a[k, j] -= factor * a[i, j]; inv[k, j] -= factor * inv[i, j]; }
                    }
                }
                return FromRows(inv);
            }
        }

        private mat3(float value) : this(value, value, value, value, value, value, value, value, value)
        {
        }

        private float[,] ToRows()
        {
            var a = new float[3, 3];
            for (var c = 0; c < 3; c++) for (var r = 0; r < 3; r++) a[r, c] = this[c, r];
            return a;
        }

        private static mat3 FromRows(float[,] a)
        {
            var m = Zero;
            for (var c = 0; c < 3; c++) for (var r = 0; r < 3; r++) m[c, r] = a[r, c];
            return m;
        }

        private static void SwapRows(float[,] a, int i, int j)
        {
            if (i == j) return;
            for (var c = 0; c < 3; c++) (a[i, c], a[j, c]) = (a[j, c], a[i, c]);
        }

        public static mat3 operator *(mat3 l, mat3 r)
        {
            var m = Zero;
            for (var c = 0; c < 3; c++)
                for (var r0 = 0; r0 < 3; r0++)
                {
                    float sum = 0f;
                    for (var k = 0; k < 3; k++) sum += l[k, r0] * r[c, k];
                    m[c, r0] = sum;
                }
            return m;
        }
        public static vec3 operator *(mat3 m, vec3 v) => new vec3(m.m00 * v.x + m.m10 * v.y + m.m20 * v.z, m.m01 * v.x + m.m11 * v.y + m.m21 * v.z, m.m02 * v.x + m.m12 * v.y + m.m22 * v.z);
        public static mat3 operator *(mat3 m, float s) => new mat3(m.m00 * s, m.m01 * s, m.m02 * s, m.m10 * s, m.m11 * s, m.m12 * s, m.m20 * s, m.m21 * s, m.m22 * s);
        public static mat3 operator /(mat3 m, float s) => new mat3(m.m00 / s, m.m01 / s, m.m02 / s, m.m10 / s, m.m11 / s, m.m12 / s, m.m20 / s, m.m21 / s, m.m22 / s);
        public static mat3 operator *(float s, mat3 m) => m * s;
        public static mat3 operator +(mat3 l, mat3 r) => new mat3(l.m00 + r.m00, l.m01 + r.m01, l.m02 + r.m02, l.m10 + r.m10, l.m11 + r.m11, l.m12 + r.m12, l.m20 + r.m20, l.m21 + r.m21, l.m22 + r.m22);
        public static mat3 operator -(mat3 l, mat3 r) => new mat3(l.m00 - r.m00, l.m01 - r.m01, l.m02 - r.m02, l.m10 - r.m10, l.m11 - r.m11, l.m12 - r.m12, l.m20 - r.m20, l.m21 - r.m21, l.m22 - r.m22);
        public static mat3 operator -(mat3 m) => m * -1f;
        public static bool operator ==(mat3 l, mat3 r) => l.m00 == r.m00 && l.m01 == r.m01 && l.m02 == r.m02 && l.m10 == r.m10 && l.m11 == r.m11 && l.m12 == r.m12 && l.m20 == r.m20 && l.m21 == r.m21 && l.m22 == r.m22;
        public static bool operator !=(mat3 l, mat3 r) => !(l == r);
        public bool Equals(mat3 other) => this == other;
        public override bool Equals(object? obj) => obj is mat3 other && Equals(other);
        public override int GetHashCode()
        {
            var hash = new HashCode();
            hash.Add(m00);
            hash.Add(m01);
            hash.Add(m02);
            hash.Add(m10);
            hash.Add(m11);
            hash.Add(m12);
            hash.Add(m20);
            hash.Add(m21);
            hash.Add(m22);
            return hash.ToHashCode();
        }
        public override string ToString() => string.Join(", ", Values1D.Select(v => v.ToString(CultureInfo.InvariantCulture)));

        public static mat3 Scale(float x, float y, float z)
        {
            var m = Identity;
            m.m00 = x; m.m11 = y; m.m22 = z;
            return m;
        }
        public static mat3 Scale(vec3 v) => Scale(v.x, v.y, v.z);
        public static mat3 Scale(float s) => Scale(s, s, s);
        /// <summary>Counter-clockwise rotation about the X axis by <paramref name="angle"/> radians.</summary>
        public static mat3 RotateX(float angle)
        {
            var cos = (float)MathF.Cos(angle);
            var sin = (float)MathF.Sin(angle);
            var m = Identity;
            m.m11 = cos; m.m12 = sin; m.m21 = -sin; m.m22 = cos;
            return m;
        }
        /// <summary>Counter-clockwise rotation about the Y axis by <paramref name="angle"/> radians.</summary>
        public static mat3 RotateY(float angle)
        {
            var cos = (float)MathF.Cos(angle);
            var sin = (float)MathF.Sin(angle);
            var m = Identity;
            m.m22 = cos; m.m20 = sin; m.m02 = -sin; m.m00 = cos;
            return m;
        }
        /// <summary>Counter-clockwise rotation about the Z axis by <paramref name="angle"/> radians.</summary>
        public static mat3 RotateZ(float angle)
        {
            var cos = (float)MathF.Cos(angle);
            var sin = (float)MathF.Sin(angle);
            var m = Identity;
            m.m00 = cos; m.m01 = sin; m.m10 = -sin; m.m11 = cos;
            return m;
        }
        public quat ToQuaternion => new quat(this);

        public static explicit operator float[](mat3 m) => m.Values1D;
        public static explicit operator mat3(dmat3 m) => new mat3((float)m.m00, (float)m.m01, (float)m.m02, (float)m.m10, (float)m.m11, (float)m.m12, (float)m.m20, (float)m.m21, (float)m.m22);
    }

    /// <summary>A column-major 4x4 matrix of float: m{column}{row}; enumerates column by column.</summary>
    [Serializable]
    public partial struct mat4 : IReadOnlyList<float>, IEquatable<mat4>
    {
        public float m00;
        public float m01;
        public float m02;
        public float m03;
        public float m10;
        public float m11;
        public float m12;
        public float m13;
        public float m20;
        public float m21;
        public float m22;
        public float m23;
        public float m30;
        public float m31;
        public float m32;
        public float m33;

        /// <summary>From the components, column by column.</summary>
        public mat4(float m00, float m01, float m02, float m03, float m10, float m11, float m12, float m13, float m20, float m21, float m22, float m23, float m30, float m31, float m32, float m33)
        {
            this.m00 = m00;
            this.m01 = m01;
            this.m02 = m02;
            this.m03 = m03;
            this.m10 = m10;
            this.m11 = m11;
            this.m12 = m12;
            this.m13 = m13;
            this.m20 = m20;
            this.m21 = m21;
            this.m22 = m22;
            this.m23 = m23;
            this.m30 = m30;
            this.m31 = m31;
            this.m32 = m32;
            this.m33 = m33;
        }

        /// <summary>From the columns.</summary>
        public mat4(vec4 c0, vec4 c1, vec4 c2, vec4 c3)
        {
            m00 = c0.x;
            m01 = c0.y;
            m02 = c0.z;
            m03 = c0.w;
            m10 = c1.x;
            m11 = c1.y;
            m12 = c1.z;
            m13 = c1.w;
            m20 = c2.x;
            m21 = c2.y;
            m22 = c2.z;
            m23 = c2.w;
            m30 = c3.x;
            m31 = c3.y;
            m32 = c3.z;
            m33 = c3.w;
        }

        /// <summary>From three column vectors (x, y, z axes) without translation.</summary>
        public mat4(vec3 c0, vec3 c1, vec3 c2) : this(new vec4(c0, 0f), new vec4(c1, 0f), new vec4(c2, 0f), new vec4(0f, 0f, 0f, 1f))
        {
        }

        /// <summary>The 3x3 matrix as the upper-left part, the rest as in the identity.</summary>
        public mat4(mat3 m) : this(m.m00, m.m01, m.m02, 0f, m.m10, m.m11, m.m12, 0f, m.m20, m.m21, m.m22, 0f, 0f, 0f, 0f, 1f)
        {
        }

        public mat4(IReadOnlyList<float> values)
        {
            m00 = values[0];
            m01 = values[1];
            m02 = values[2];
            m03 = values[3];
            m10 = values[4];
            m11 = values[5];
            m12 = values[6];
            m13 = values[7];
            m20 = values[8];
            m21 = values[9];
            m22 = values[10];
            m23 = values[11];
            m30 = values[12];
            m31 = values[13];
            m32 = values[14];
            m33 = values[15];
        }

        public mat4(float[] values) : this((IReadOnlyList<float>)values)
        {
        }

        public static mat4 Identity => new mat4(1f, 0f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 0f, 1f);
        public static mat4 Zero => new mat4(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f);

        public vec4 Column0
        {
            get => new vec4(m00, m01, m02, m03);
            set
            {
                m00 = value.x;
                m01 = value.y;
                m02 = value.z;
                m03 = value.w;
            }
        }
        public vec4 Column1
        {
            get => new vec4(m10, m11, m12, m13);
            set
            {
                m10 = value.x;
                m11 = value.y;
                m12 = value.z;
                m13 = value.w;
            }
        }
        public vec4 Column2
        {
            get => new vec4(m20, m21, m22, m23);
            set
            {
                m20 = value.x;
                m21 = value.y;
                m22 = value.z;
                m23 = value.w;
            }
        }
        public vec4 Column3
        {
            get => new vec4(m30, m31, m32, m33);
            set
            {
                m30 = value.x;
                m31 = value.y;
                m32 = value.z;
                m33 = value.w;
            }
        }
        public vec4 Row0 => new vec4(m00, m10, m20, m30);
        public vec4 Row1 => new vec4(m01, m11, m21, m31);
        public vec4 Row2 => new vec4(m02, m12, m22, m32);
        public vec4 Row3 => new vec4(m03, m13, m23, m33);

        public float this[int column, int row]
        {
            get => this[column * 4 + row];
            set => this[column * 4 + row] = value;
        }

        public float this[int index]
        {
            get => index switch
            {
                0 => m00,
                1 => m01,
                2 => m02,
                3 => m03,
                4 => m10,
                5 => m11,
                6 => m12,
                7 => m13,
                8 => m20,
                9 => m21,
                10 => m22,
                11 => m23,
                12 => m30,
                13 => m31,
                14 => m32,
                15 => m33,
                _ => throw new ArgumentOutOfRangeException(nameof(index)),
            };
            set
            {
                switch (index)
                {
                    case 0: m00 = value; break;
                    case 1: m01 = value; break;
                    case 2: m02 = value; break;
                    case 3: m03 = value; break;
                    case 4: m10 = value; break;
                    case 5: m11 = value; break;
                    case 6: m12 = value; break;
                    case 7: m13 = value; break;
                    case 8: m20 = value; break;
                    case 9: m21 = value; break;
                    case 10: m22 = value; break;
                    case 11: m23 = value; break;
                    case 12: m30 = value; break;
                    case 13: m31 = value; break;
                    case 14: m32 = value; break;
                    case 15: m33 = value; break;
                    default: throw new ArgumentOutOfRangeException(nameof(index));
                }
            }
        }

        public int Count => 16;
        /// <summary>The components column by column.</summary>
        public float[] Values1D => new[] { m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33 };
        public float[] ToArray() => Values1D;
        /// <summary>The components as [column, row].</summary>
        public float[,] Values
        {
            get
            {
                var values = new float[4, 4];
                for (var i = 0; i < 16; i++) values[i / 4, i % 4] = this[i];
                return values;
            }
        }
        public IEnumerator<float> GetEnumerator()
        {
            yield return m00;
            yield return m01;
            yield return m02;
            yield return m03;
            yield return m10;
            yield return m11;
            yield return m12;
            yield return m13;
            yield return m20;
            yield return m21;
            yield return m22;
            yield return m23;
            yield return m30;
            yield return m31;
            yield return m32;
            yield return m33;
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public mat4 Transposed => new mat4(m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33);
        public float Determinant
        {
            get
            {
                var a = ToRows();
                float det = 1f;
                for (var i = 0; i < 4; i++)
                {
                    var pivot = i;
                    for (var k = i + 1; k < 4; k++) if (Math.Abs(a[k, i]) > Math.Abs(a[pivot, i])) pivot = k;
                    if (a[pivot, i] == 0f) return 0f;
                    if (pivot != i) { SwapRows(a, pivot, i); det = -det; }
                    det *= a[i, i];
                    for (var k = i + 1; k < 4; k++)
                    {
                        var factor = a[k, i] / a[i, i];
                        for (var j = i; j < 4; j++) a[k, j] -= factor * a[i, j];
                    }
                }
                return det;
            }
        }

        /// <summary>The inverse matrix (Gauss-Jordan with partial pivoting); all components NaN when singular.</summary>
        public mat4 Inverse
        {
            get
            {
                var a = ToRows();
                var inv = Identity.ToRows();
                for (var i = 0; i < 4; i++)
                {
                    var pivot = i;
                    for (var k = i + 1; k < 4; k++) if (Math.Abs(a[k, i]) > Math.Abs(a[pivot, i])) pivot = k;
                    if (a[pivot, i] == 0f) return new mat4(float.NaN);
                    SwapRows(a, pivot, i);
                    SwapRows(inv, pivot, i);
                    var p = a[i, i];
                    for (var j = 0; j < 4; j++) { a[i, j] /= p; inv[i, j] /= p; }
                    for (var k = 0; k < 4; k++)
                    {
                        if (k == i) continue;
                        var factor = a[k, i];
                        if (factor == 0f) continue;
                        for (var j = 0; j < 4; j++) { a[k, j] -= factor * a[i, j]; inv[k, j] -= factor * inv[i, j]; }
                    }
                }
                return FromRows(inv);
            }
        }

        private mat4(float value) : this(value, value, value, value, value, value, value, value, value, value, value, value, value, value, value, value)
        {
        }

        private float[,] ToRows()
        {
            var a = new float[4, 4];
            for (var c = 0; c < 4; c++) for (var r = 0; r < 4; r++) a[r, c] = this[c, r];
            return a;
        }

        private static mat4 FromRows(float[,] a)
        {
            var m = Zero;
            for (var c = 0; c < 4; c++) for (var r = 0; r < 4; r++) m[c, r] = a[r, c];
            return m;
        }

        private static void SwapRows(float[,] a, int i, int j)
        {
            if (i == j) return;
            for (var c = 0; c < 4; c++) (a[i, c], a[j, c]) = (a[j, c], a[i, c]);
        }

        public static mat4 operator *(mat4 l, mat4 r)
        {
            var m = Zero;
            for (var c = 0; c < 4; c++)
                for (var r0 = 0; r0 < 4; r0++)
                {
                    float sum = 0f;
                    for (var k = 0; k < 4; k++) sum += l[k, r0] * r[c, k];
                    m[c, r0] = sum;
                }
            return m;
        }
        public static vec4 operator *(mat4 m, vec4 v) => new vec4(m.m00 * v.x + m.m10 * v.y + m.m20 * v.z + m.m30 * v.w, m.m01 * v.x + m.m11 * v.y + m.m21 * v.z + m.m31 * v.w, m.m02 * v.x + m.m12 * v.y + m.m22 * v.z + m.m32 * v.w, m.m03 * v.x + m.m13 * v.y + m.m23 * v.z + m.m33 * v.w);
        public static mat4 operator *(mat4 m, float s) => new mat4(m.m00 * s, m.m01 * s, m.m02 * s, m.m03 * s, m.m10 * s, m.m11 * s, m.m12 * s, m.m13 * s, m.m20 * s, m.m21 * s, m.m22 * s, m.m23 * s, m.m30 * s, m.m31 * s, m.m32 * s, m.m33 * s);
        public static mat4 operator /(mat4 m, float s) => new mat4(m.m00 / s, m.m01 / s, m.m02 / s, m.m03 / s, m.m10 / s, m.m11 / s, m.m12 / s, m.m13 / s, m.m20 / s, m.m21 / s, m.m22 / s, m.m23 / s, m.m30 / s, m.m31 / s, m.m32 / s, m.m33 / s);
        public static mat4 operator *(float s, mat4 m) => m * s;
        public static mat4 operator +(mat4 l, mat4 r) => new mat4(l.m00 + r.m00, l.m01 + r.m01, l.m02 + r.m02, l.m03 + r.m03, l.m10 + r.m10, l.m11 + r.m11, l.m12 + r.m12, l.m13 + r.m13, l.m20 + r.m20, l.m21 + r.m21, l.m22 + r.m22, l.m23 + r.m23, l.m30 + r.m30, l.m31 + r.m31, l.m32 + r.m32, l.m33 + r.m33);
        public static mat4 operator -(mat4 l, mat4 r) => new mat4(l.m00 - r.m00, l.m01 - r.m01, l.m02 - r.m02, l.m03 - r.m03, l.m10 - r.m10, l.m11 - r.m11, l.m12 - r.m12, l.m13 - r.m13, l.m20 - r.m20, l.m21 - r.m21, l.m22 - r.m22, l.m23 - r.m23, l.m30 - r.m30, l.m31 - r.m31, l.m32 - r.m32, l.m33 - r.m33);
        public static mat4 operator -(mat4 m) => m * -1f;
        public static bool operator ==(mat4 l, mat4 r) => l.m00 == r.m00 && l.m01 == r.m01 && l.m02 == r.m02 && l.m03 == r.m03 && l.m10 == r.m10 && l.m11 == r.m11 && l.m12 == r.m12 && l.m13 == r.m13 && l.m20 == r.m20 && l.m21 == r.m21 && l.m22 == r.m22 && l.m23 == r.m23 && l.m30 == r.m30 && l.m31 == r.m31 && l.m32 == r.m32 && l.m33 == r.m33;
        public static bool operator !=(mat4 l, mat4 r) => !(l == r);
        public bool Equals(mat4 other) => this == other;
        public override bool Equals(object? obj) => obj is mat4 other && Equals(other);
        public override int GetHashCode()
        {
            var hash = new HashCode();
            hash.Add(m00);
            hash.Add(m01);
            hash.Add(m02);
            hash.Add(m03);
            hash.Add(m10);
            hash.Add(m11);
            hash.Add(m12);
            hash.Add(m13);
            hash.Add(m20);
            hash.Add(m21);
            hash.Add(m22);
            hash.Add(m23);
            hash.Add(m30);
            hash.Add(m31);
            hash.Add(m32);
            hash.Add(m33);
            return hash.ToHashCode();
        }
        public override string ToString() => string.Join(", ", Values1D.Select(v => v.ToString(CultureInfo.InvariantCulture)));

        public static mat4 Translate(float x, float y, float z)
        {
            var m = Identity;
            m.m30 = x; m.m31 = y; m.m32 = z;
            return m;
        }
        public static mat4 Translate(vec3 v) => Translate(v.x, v.y, v.z);
        public static mat4 Scale(float x, float y, float z)
        {
            var m = Identity;
            m.m00 = x; m.m11 = y; m.m22 = z;
            return m;
        }
        public static mat4 Scale(vec3 v) => Scale(v.x, v.y, v.z);
        public static mat4 Scale(float s) => Scale(s, s, s);
        /// <summary>Counter-clockwise rotation about the X axis by <paramref name="angle"/> radians.</summary>
        public static mat4 RotateX(float angle)
        {
            var cos = (float)MathF.Cos(angle);
            var sin = (float)MathF.Sin(angle);
            var m = Identity;
            m.m11 = cos; m.m12 = sin; m.m21 = -sin; m.m22 = cos;
            return m;
        }
        /// <summary>Counter-clockwise rotation about the Y axis by <paramref name="angle"/> radians.</summary>
        public static mat4 RotateY(float angle)
        {
            var cos = (float)MathF.Cos(angle);
            var sin = (float)MathF.Sin(angle);
            var m = Identity;
            m.m22 = cos; m.m20 = sin; m.m02 = -sin; m.m00 = cos;
            return m;
        }
        /// <summary>Counter-clockwise rotation about the Z axis by <paramref name="angle"/> radians.</summary>
        public static mat4 RotateZ(float angle)
        {
            var cos = (float)MathF.Cos(angle);
            var sin = (float)MathF.Sin(angle);
            var m = Identity;
            m.m00 = cos; m.m01 = sin; m.m10 = -sin; m.m11 = cos;
            return m;
        }
        /// <summary>Rotation by <paramref name="angle"/> radians about <paramref name="axis"/>.</summary>
        public static mat4 Rotate(float angle, vec3 axis) => quat.FromAxisAngle(angle, axis).ToMat4;
        /// <summary>View matrix of a camera at <paramref name="eye"/> looking at <paramref name="center"/> (right-handed, looking along -z).</summary>
        public static mat4 LookAt(vec3 eye, vec3 center, vec3 up)
        {
            var f = (center - eye).Normalized;
            var s = vec3.Cross(f, up).Normalized;
            var u = vec3.Cross(s, f);
            var m = Identity;
            m.m00 = s.x; m.m10 = s.y; m.m20 = s.z;
            m.m01 = u.x; m.m11 = u.y; m.m21 = u.z;
            m.m02 = -f.x; m.m12 = -f.y; m.m22 = -f.z;
            m.m30 = -vec3.Dot(s, eye); m.m31 = -vec3.Dot(u, eye); m.m32 = vec3.Dot(f, eye);
            return m;
        }
        public quat ToQuaternion => new quat(this);

        public static explicit operator float[](mat4 m) => m.Values1D;
        public static explicit operator mat4(dmat4 m) => new mat4((float)m.m00, (float)m.m01, (float)m.m02, (float)m.m03, (float)m.m10, (float)m.m11, (float)m.m12, (float)m.m13, (float)m.m20, (float)m.m21, (float)m.m22, (float)m.m23, (float)m.m30, (float)m.m31, (float)m.m32, (float)m.m33);
    }

    /// <summary>A column-major 3x3 matrix of double: m{column}{row}; enumerates column by column.</summary>
    [Serializable]
    public partial struct dmat3 : IReadOnlyList<double>, IEquatable<dmat3>
    {
        public double m00;
        public double m01;
        public double m02;
        public double m10;
        public double m11;
        public double m12;
        public double m20;
        public double m21;
        public double m22;

        /// <summary>From the components, column by column.</summary>
        public dmat3(double m00, double m01, double m02, double m10, double m11, double m12, double m20, double m21, double m22)
        {
            this.m00 = m00;
            this.m01 = m01;
            this.m02 = m02;
            this.m10 = m10;
            this.m11 = m11;
            this.m12 = m12;
            this.m20 = m20;
            this.m21 = m21;
            this.m22 = m22;
        }

        /// <summary>From the columns.</summary>
        public dmat3(dvec3 c0, dvec3 c1, dvec3 c2)
        {
            m00 = c0.x;
            m01 = c0.y;
            m02 = c0.z;
            m10 = c1.x;
            m11 = c1.y;
            m12 = c1.z;
            m20 = c2.x;
            m21 = c2.y;
            m22 = c2.z;
        }

        /// <summary>The upper-left 3x3 part of the 4x4 matrix.</summary>
        public dmat3(dmat4 m) : this(m.m00, m.m01, m.m02, m.m10, m.m11, m.m12, m.m20, m.m21, m.m22)
        {
        }

        public dmat3(mat4 m) : this((double)m.m00, (double)m.m01, (double)m.m02, (double)m.m10, (double)m.m11, (double)m.m12, (double)m.m20, (double)m.m21, (double)m.m22)
        {
        }

        public dmat3(IReadOnlyList<double> values)
        {
            m00 = values[0];
            m01 = values[1];
            m02 = values[2];
            m10 = values[3];
            m11 = values[4];
            m12 = values[5];
            m20 = values[6];
            m21 = values[7];
            m22 = values[8];
        }

        public dmat3(double[] values) : this((IReadOnlyList<double>)values)
        {
        }

        public static dmat3 Identity => new dmat3(1.0, 0.0, 0.0, 0.0, 1.0, 0.0, 0.0, 0.0, 1.0);
        public static dmat3 Zero => new dmat3(0.0, 0.0, 0.0, 0.0, 0.0, 0.0, 0.0, 0.0, 0.0);

        public dvec3 Column0
        {
            get => new dvec3(m00, m01, m02);
            set
            {
                m00 = value.x;
                m01 = value.y;
                m02 = value.z;
            }
        }
        public dvec3 Column1
        {
            get => new dvec3(m10, m11, m12);
            set
            {
                m10 = value.x;
                m11 = value.y;
                m12 = value.z;
            }
        }
        public dvec3 Column2
        {
            get => new dvec3(m20, m21, m22);
            set
            {
                m20 = value.x;
                m21 = value.y;
                m22 = value.z;
            }
        }
        public dvec3 Row0 => new dvec3(m00, m10, m20);
        public dvec3 Row1 => new dvec3(m01, m11, m21);
        public dvec3 Row2 => new dvec3(m02, m12, m22);

        public double this[int column, int row]
        {
            get => this[column * 3 + row];
            set => this[column * 3 + row] = value;
        }

        public double this[int index]
        {
            get => index switch
            {
                0 => m00,
                1 => m01,
                2 => m02,
                3 => m10,
                4 => m11,
                5 => m12,
                6 => m20,
                7 => m21,
                8 => m22,
                _ => throw new ArgumentOutOfRangeException(nameof(index)),
            };
            set
            {
                switch (index)
                {
                    case 0: m00 = value; break;
                    case 1: m01 = value; break;
                    case 2: m02 = value; break;
                    case 3: m10 = value; break;
                    case 4: m11 = value; break;
                    case 5: m12 = value; break;
                    case 6: m20 = value; break;
                    case 7: m21 = value; break;
                    case 8: m22 = value; break;
                    default: throw new ArgumentOutOfRangeException(nameof(index));
                }
            }
        }

        public int Count => 9;
        /// <summary>The components column by column.</summary>
        public double[] Values1D => new[] { m00, m01, m02, m10, m11, m12, m20, m21, m22 };
        public double[] ToArray() => Values1D;
        /// <summary>The components as [column, row].</summary>
        public double[,] Values
        {
            get
            {
                var values = new double[3, 3];
                for (var i = 0; i < 9; i++) values[i / 3, i % 3] = this[i];
                return values;
            }
        }
        public IEnumerator<double> GetEnumerator()
        {
            yield return m00;
            yield return m01;
            yield return m02;
            yield return m10;
            yield return m11;
            yield return m12;
            yield return m20;
            yield return m21;
            yield return m22;
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public dmat3 Transposed => new dmat3(m00, m10, m20, m01, m11, m21, m02, m12, m22);
        public double Determinant
        {
            get
            {
                var a = ToRows();
                double det = 1.0;
                for (var i = 0; i < 3; i++)
                {
                    var pivot = i;
                    for (var k = i + 1; k < 3; k++) if (Math.Abs(a[k, i]) > Math.Abs(a[pivot, i])) pivot = k;
                    if (a[pivot, i] == 0.0) return 0.0;
                    if (pivot != i) { SwapRows(a, pivot, i); det = -det; }
                    det *= a[i, i];
                    for (var k = i + 1; k < 3; k++)
                    {
                        var factor = a[k, i] / a[i, i];
                        for (var j = i; j < 3; j++) a[k, j] -= factor * a[i, j];
                    }
                }
                return det;
            }
        }

        /// <summary>The inverse matrix (Gauss-Jordan with partial pivoting); all components NaN when singular.</summary>
        public dmat3 Inverse
        {
            get
            {
                var a = ToRows();
                var inv = Identity.ToRows();
                for (var i = 0; i < 3; i++)
                {
                    var pivot = i;
                    for (var k = i + 1; k < 3; k++) if (Math.Abs(a[k, i]) > Math.Abs(a[pivot, i])) pivot = k;
                    if (a[pivot, i] == 0.0) return new dmat3(double.NaN);
                    SwapRows(a, pivot, i);
                    SwapRows(inv, pivot, i);
                    var p = a[i, i];
                    for (var j = 0; j < 3; j++) { a[i, j] /= p; inv[i, j] /= p; }
                    for (var k = 0; k < 3; k++)
                    {
                        if (k == i) continue;
                        var factor = a[k, i];
                        if (factor == 0.0) continue;
                        for (var j = 0; j < 3; j++) { a[k, j] -= factor * a[i, j]; inv[k, j] -= factor * inv[i, j]; }
                    }
                }
                return FromRows(inv);
            }
        }

        private dmat3(double value) : this(value, value, value, value, value, value, value, value, value)
        {
        }

        private double[,] ToRows()
        {
            var a = new double[3, 3];
            for (var c = 0; c < 3; c++) for (var r = 0; r < 3; r++) a[r, c] = this[c, r];
            return a;
        }

        private static dmat3 FromRows(double[,] a)
        {
            var m = Zero;
            for (var c = 0; c < 3; c++) for (var r = 0; r < 3; r++) m[c, r] = a[r, c];
            return m;
        }

        private static void SwapRows(double[,] a, int i, int j)
        {
            if (i == j) return;
            for (var c = 0; c < 3; c++) (a[i, c], a[j, c]) = (a[j, c], a[i, c]);
        }

        public static dmat3 operator *(dmat3 l, dmat3 r)
        {
            var m = Zero;
            for (var c = 0; c < 3; c++)
                for (var r0 = 0; r0 < 3; r0++)
                {
                    double sum = 0.0;
                    for (var k = 0; k < 3; k++) sum += l[k, r0] * r[c, k];
                    m[c, r0] = sum;
                }
            return m;
        }
        public static dvec3 operator *(dmat3 m, dvec3 v) => new dvec3(m.m00 * v.x + m.m10 * v.y + m.m20 * v.z, m.m01 * v.x + m.m11 * v.y + m.m21 * v.z, m.m02 * v.x + m.m12 * v.y + m.m22 * v.z);
        public static dmat3 operator *(dmat3 m, double s) => new dmat3(m.m00 * s, m.m01 * s, m.m02 * s, m.m10 * s, m.m11 * s, m.m12 * s, m.m20 * s, m.m21 * s, m.m22 * s);
        public static dmat3 operator /(dmat3 m, double s) => new dmat3(m.m00 / s, m.m01 / s, m.m02 / s, m.m10 / s, m.m11 / s, m.m12 / s, m.m20 / s, m.m21 / s, m.m22 / s);
        public static dmat3 operator *(double s, dmat3 m) => m * s;
        public static dmat3 operator +(dmat3 l, dmat3 r) => new dmat3(l.m00 + r.m00, l.m01 + r.m01, l.m02 + r.m02, l.m10 + r.m10, l.m11 + r.m11, l.m12 + r.m12, l.m20 + r.m20, l.m21 + r.m21, l.m22 + r.m22);
        public static dmat3 operator -(dmat3 l, dmat3 r) => new dmat3(l.m00 - r.m00, l.m01 - r.m01, l.m02 - r.m02, l.m10 - r.m10, l.m11 - r.m11, l.m12 - r.m12, l.m20 - r.m20, l.m21 - r.m21, l.m22 - r.m22);
        public static dmat3 operator -(dmat3 m) => m * -1.0;
        public static bool operator ==(dmat3 l, dmat3 r) => l.m00 == r.m00 && l.m01 == r.m01 && l.m02 == r.m02 && l.m10 == r.m10 && l.m11 == r.m11 && l.m12 == r.m12 && l.m20 == r.m20 && l.m21 == r.m21 && l.m22 == r.m22;
        public static bool operator !=(dmat3 l, dmat3 r) => !(l == r);
        public bool Equals(dmat3 other) => this == other;
        public override bool Equals(object? obj) => obj is dmat3 other && Equals(other);
        public override int GetHashCode()
        {
            var hash = new HashCode();
            hash.Add(m00);
            hash.Add(m01);
            hash.Add(m02);
            hash.Add(m10);
            hash.Add(m11);
            hash.Add(m12);
            hash.Add(m20);
            hash.Add(m21);
            hash.Add(m22);
            return hash.ToHashCode();
        }
        public override string ToString() => string.Join(", ", Values1D.Select(v => v.ToString(CultureInfo.InvariantCulture)));

        public static dmat3 Scale(double x, double y, double z)
        {
            var m = Identity;
            m.m00 = x; m.m11 = y; m.m22 = z;
            return m;
        }
        public static dmat3 Scale(dvec3 v) => Scale(v.x, v.y, v.z);
        public static dmat3 Scale(double s) => Scale(s, s, s);
        /// <summary>Counter-clockwise rotation about the X axis by <paramref name="angle"/> radians.</summary>
        public static dmat3 RotateX(double angle)
        {
            var cos = (double)Math.Cos(angle);
            var sin = (double)Math.Sin(angle);
            var m = Identity;
            m.m11 = cos; m.m12 = sin; m.m21 = -sin; m.m22 = cos;
            return m;
        }
        /// <summary>Counter-clockwise rotation about the Y axis by <paramref name="angle"/> radians.</summary>
        public static dmat3 RotateY(double angle)
        {
            var cos = (double)Math.Cos(angle);
            var sin = (double)Math.Sin(angle);
            var m = Identity;
            m.m22 = cos; m.m20 = sin; m.m02 = -sin; m.m00 = cos;
            return m;
        }
        /// <summary>Counter-clockwise rotation about the Z axis by <paramref name="angle"/> radians.</summary>
        public static dmat3 RotateZ(double angle)
        {
            var cos = (double)Math.Cos(angle);
            var sin = (double)Math.Sin(angle);
            var m = Identity;
            m.m00 = cos; m.m01 = sin; m.m10 = -sin; m.m11 = cos;
            return m;
        }
        public dquat ToQuaternion => new dquat(this);

        public static explicit operator double[](dmat3 m) => m.Values1D;
        public static implicit operator dmat3(mat3 m) => new dmat3((double)m.m00, (double)m.m01, (double)m.m02, (double)m.m10, (double)m.m11, (double)m.m12, (double)m.m20, (double)m.m21, (double)m.m22);
    }

    /// <summary>A column-major 4x4 matrix of double: m{column}{row}; enumerates column by column.</summary>
    [Serializable]
    public partial struct dmat4 : IReadOnlyList<double>, IEquatable<dmat4>
    {
        public double m00;
        public double m01;
        public double m02;
        public double m03;
        public double m10;
        public double m11;
        public double m12;
        public double m13;
        public double m20;
        public double m21;
        public double m22;
        public double m23;
        public double m30;
        public double m31;
        public double m32;
        public double m33;

        /// <summary>From the components, column by column.</summary>
        public dmat4(double m00, double m01, double m02, double m03, double m10, double m11, double m12, double m13, double m20, double m21, double m22, double m23, double m30, double m31, double m32, double m33)
        {
            this.m00 = m00;
            this.m01 = m01;
            this.m02 = m02;
            this.m03 = m03;
            this.m10 = m10;
            this.m11 = m11;
            this.m12 = m12;
            this.m13 = m13;
            this.m20 = m20;
            this.m21 = m21;
            this.m22 = m22;
            this.m23 = m23;
            this.m30 = m30;
            this.m31 = m31;
            this.m32 = m32;
            this.m33 = m33;
        }

        /// <summary>From the columns.</summary>
        public dmat4(dvec4 c0, dvec4 c1, dvec4 c2, dvec4 c3)
        {
            m00 = c0.x;
            m01 = c0.y;
            m02 = c0.z;
            m03 = c0.w;
            m10 = c1.x;
            m11 = c1.y;
            m12 = c1.z;
            m13 = c1.w;
            m20 = c2.x;
            m21 = c2.y;
            m22 = c2.z;
            m23 = c2.w;
            m30 = c3.x;
            m31 = c3.y;
            m32 = c3.z;
            m33 = c3.w;
        }

        /// <summary>From three column vectors (x, y, z axes) without translation.</summary>
        public dmat4(dvec3 c0, dvec3 c1, dvec3 c2) : this(new dvec4(c0, 0.0), new dvec4(c1, 0.0), new dvec4(c2, 0.0), new dvec4(0.0, 0.0, 0.0, 1.0))
        {
        }

        /// <summary>The 3x3 matrix as the upper-left part, the rest as in the identity.</summary>
        public dmat4(dmat3 m) : this(m.m00, m.m01, m.m02, 0.0, m.m10, m.m11, m.m12, 0.0, m.m20, m.m21, m.m22, 0.0, 0.0, 0.0, 0.0, 1.0)
        {
        }

        public dmat4(IReadOnlyList<double> values)
        {
            m00 = values[0];
            m01 = values[1];
            m02 = values[2];
            m03 = values[3];
            m10 = values[4];
            m11 = values[5];
            m12 = values[6];
            m13 = values[7];
            m20 = values[8];
            m21 = values[9];
            m22 = values[10];
            m23 = values[11];
            m30 = values[12];
            m31 = values[13];
            m32 = values[14];
            m33 = values[15];
        }

        public dmat4(double[] values) : this((IReadOnlyList<double>)values)
        {
        }

        public static dmat4 Identity => new dmat4(1.0, 0.0, 0.0, 0.0, 0.0, 1.0, 0.0, 0.0, 0.0, 0.0, 1.0, 0.0, 0.0, 0.0, 0.0, 1.0);
        public static dmat4 Zero => new dmat4(0.0, 0.0, 0.0, 0.0, 0.0, 0.0, 0.0, 0.0, 0.0, 0.0, 0.0, 0.0, 0.0, 0.0, 0.0, 0.0);

        public dvec4 Column0
        {
            get => new dvec4(m00, m01, m02, m03);
            set
            {
                m00 = value.x;
                m01 = value.y;
                m02 = value.z;
                m03 = value.w;
            }
        }
        public dvec4 Column1
        {
            get => new dvec4(m10, m11, m12, m13);
            set
            {
                m10 = value.x;
                m11 = value.y;
                m12 = value.z;
                m13 = value.w;
            }
        }
        public dvec4 Column2
        {
            get => new dvec4(m20, m21, m22, m23);
            set
            {
                m20 = value.x;
                m21 = value.y;
                m22 = value.z;
                m23 = value.w;
            }
        }
        public dvec4 Column3
        {
            get => new dvec4(m30, m31, m32, m33);
            set
            {
                m30 = value.x;
                m31 = value.y;
                m32 = value.z;
                m33 = value.w;
            }
        }
        public dvec4 Row0 => new dvec4(m00, m10, m20, m30);
        public dvec4 Row1 => new dvec4(m01, m11, m21, m31);
        public dvec4 Row2 => new dvec4(m02, m12, m22, m32);
        public dvec4 Row3 => new dvec4(m03, m13, m23, m33);

        public double this[int column, int row]
        {
            get => this[column * 4 + row];
            set => this[column * 4 + row] = value;
        }

        public double this[int index]
        {
            get => index switch
            {
                0 => m00,
                1 => m01,
                2 => m02,
                3 => m03,
                4 => m10,
                5 => m11,
                6 => m12,
                7 => m13,
                8 => m20,
                9 => m21,
                10 => m22,
                11 => m23,
                12 => m30,
                13 => m31,
                14 => m32,
                15 => m33,
                _ => throw new ArgumentOutOfRangeException(nameof(index)),
            };
            set
            {
                switch (index)
                {
                    case 0: m00 = value; break;
                    case 1: m01 = value; break;
                    case 2: m02 = value; break;
                    case 3: m03 = value; break;
                    case 4: m10 = value; break;
                    case 5: m11 = value; break;
                    case 6: m12 = value; break;
                    case 7: m13 = value; break;
                    case 8: m20 = value; break;
                    case 9: m21 = value; break;
                    case 10: m22 = value; break;
                    case 11: m23 = value; break;
                    case 12: m30 = value; break;
                    case 13: m31 = value; break;
                    case 14: m32 = value; break;
                    case 15: m33 = value; break;
                    default: throw new ArgumentOutOfRangeException(nameof(index));
                }
            }
        }

        public int Count => 16;
        /// <summary>The components column by column.</summary>
        public double[] Values1D => new[] { m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33 };
        public double[] ToArray() => Values1D;
        /// <summary>The components as [column, row].</summary>
        public double[,] Values
        {
            get
            {
                var values = new double[4, 4];
                for (var i = 0; i < 16; i++) values[i / 4, i % 4] = this[i];
                return values;
            }
        }
        public IEnumerator<double> GetEnumerator()
        {
            yield return m00;
            yield return m01;
            yield return m02;
            yield return m03;
            yield return m10;
            yield return m11;
            yield return m12;
            yield return m13;
            yield return m20;
            yield return m21;
            yield return m22;
            yield return m23;
            yield return m30;
            yield return m31;
            yield return m32;
            yield return m33;
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public dmat4 Transposed => new dmat4(m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33);
        public double Determinant
        {
            get
            {
                var a = ToRows();
                double det = 1.0;
                for (var i = 0; i < 4; i++)
                {
                    var pivot = i;
                    for (var k = i + 1; k < 4; k++) if (Math.Abs(a[k, i]) > Math.Abs(a[pivot, i])) pivot = k;
                    if (a[pivot, i] == 0.0) return 0.0;
                    if (pivot != i) { SwapRows(a, pivot, i); det = -det; }
                    det *= a[i, i];
                    for (var k = i + 1; k < 4; k++)
                    {
                        var factor = a[k, i] / a[i, i];
                        for (var j = i; j < 4; j++) a[k, j] -= factor * a[i, j];
                    }
                }
                return det;
            }
        }

        /// <summary>The inverse matrix (Gauss-Jordan with partial pivoting); all components NaN when singular.</summary>
        public dmat4 Inverse
        {
            get
            {
                var a = ToRows();
                var inv = Identity.ToRows();
                for (var i = 0; i < 4; i++)
                {
                    var pivot = i;
                    for (var k = i + 1; k < 4; k++) if (Math.Abs(a[k, i]) > Math.Abs(a[pivot, i])) pivot = k;
                    if (a[pivot, i] == 0.0) return new dmat4(double.NaN);
                    SwapRows(a, pivot, i);
                    SwapRows(inv, pivot, i);
                    var p = a[i, i];
                    for (var j = 0; j < 4; j++) { a[i, j] /= p; inv[i, j] /= p; }
                    for (var k = 0; k < 4; k++)
                    {
                        if (k == i) continue;
                        var factor = a[k, i];
                        if (factor == 0.0) continue;
                        for (var j = 0; j < 4; j++) { a[k, j] -= factor * a[i, j]; inv[k, j] -= factor * inv[i, j]; }
                    }
                }
                return FromRows(inv);
            }
        }

        private dmat4(double value) : this(value, value, value, value, value, value, value, value, value, value, value, value, value, value, value, value)
        {
        }

        private double[,] ToRows()
        {
            var a = new double[4, 4];
            for (var c = 0; c < 4; c++) for (var r = 0; r < 4; r++) a[r, c] = this[c, r];
            return a;
        }

        private static dmat4 FromRows(double[,] a)
        {
            var m = Zero;
            for (var c = 0; c < 4; c++) for (var r = 0; r < 4; r++) m[c, r] = a[r, c];
            return m;
        }

        private static void SwapRows(double[,] a, int i, int j)
        {
            if (i == j) return;
            for (var c = 0; c < 4; c++) (a[i, c], a[j, c]) = (a[j, c], a[i, c]);
        }

        public static dmat4 operator *(dmat4 l, dmat4 r)
        {
            var m = Zero;
            for (var c = 0; c < 4; c++)
                for (var r0 = 0; r0 < 4; r0++)
                {
                    double sum = 0.0;
                    for (var k = 0; k < 4; k++) sum += l[k, r0] * r[c, k];
                    m[c, r0] = sum;
                }
            return m;
        }
        public static dvec4 operator *(dmat4 m, dvec4 v) => new dvec4(m.m00 * v.x + m.m10 * v.y + m.m20 * v.z + m.m30 * v.w, m.m01 * v.x + m.m11 * v.y + m.m21 * v.z + m.m31 * v.w, m.m02 * v.x + m.m12 * v.y + m.m22 * v.z + m.m32 * v.w, m.m03 * v.x + m.m13 * v.y + m.m23 * v.z + m.m33 * v.w);
        public static dmat4 operator *(dmat4 m, double s) => new dmat4(m.m00 * s, m.m01 * s, m.m02 * s, m.m03 * s, m.m10 * s, m.m11 * s, m.m12 * s, m.m13 * s, m.m20 * s, m.m21 * s, m.m22 * s, m.m23 * s, m.m30 * s, m.m31 * s, m.m32 * s, m.m33 * s);
        public static dmat4 operator /(dmat4 m, double s) => new dmat4(m.m00 / s, m.m01 / s, m.m02 / s, m.m03 / s, m.m10 / s, m.m11 / s, m.m12 / s, m.m13 / s, m.m20 / s, m.m21 / s, m.m22 / s, m.m23 / s, m.m30 / s, m.m31 / s, m.m32 / s, m.m33 / s);
        public static dmat4 operator *(double s, dmat4 m) => m * s;
        public static dmat4 operator +(dmat4 l, dmat4 r) => new dmat4(l.m00 + r.m00, l.m01 + r.m01, l.m02 + r.m02, l.m03 + r.m03, l.m10 + r.m10, l.m11 + r.m11, l.m12 + r.m12, l.m13 + r.m13, l.m20 + r.m20, l.m21 + r.m21, l.m22 + r.m22, l.m23 + r.m23, l.m30 + r.m30, l.m31 + r.m31, l.m32 + r.m32, l.m33 + r.m33);
        public static dmat4 operator -(dmat4 l, dmat4 r) => new dmat4(l.m00 - r.m00, l.m01 - r.m01, l.m02 - r.m02, l.m03 - r.m03, l.m10 - r.m10, l.m11 - r.m11, l.m12 - r.m12, l.m13 - r.m13, l.m20 - r.m20, l.m21 - r.m21, l.m22 - r.m22, l.m23 - r.m23, l.m30 - r.m30, l.m31 - r.m31, l.m32 - r.m32, l.m33 - r.m33);
        public static dmat4 operator -(dmat4 m) => m * -1.0;
        public static bool operator ==(dmat4 l, dmat4 r) => l.m00 == r.m00 && l.m01 == r.m01 && l.m02 == r.m02 && l.m03 == r.m03 && l.m10 == r.m10 && l.m11 == r.m11 && l.m12 == r.m12 && l.m13 == r.m13 && l.m20 == r.m20 && l.m21 == r.m21 && l.m22 == r.m22 && l.m23 == r.m23 && l.m30 == r.m30 && l.m31 == r.m31 && l.m32 == r.m32 && l.m33 == r.m33;
        public static bool operator !=(dmat4 l, dmat4 r) => !(l == r);
        public bool Equals(dmat4 other) => this == other;
        public override bool Equals(object? obj) => obj is dmat4 other && Equals(other);
        public override int GetHashCode()
        {
            var hash = new HashCode();
            hash.Add(m00);
            hash.Add(m01);
            hash.Add(m02);
            hash.Add(m03);
            hash.Add(m10);
            hash.Add(m11);
            hash.Add(m12);
            hash.Add(m13);
            hash.Add(m20);
            hash.Add(m21);
            hash.Add(m22);
            hash.Add(m23);
            hash.Add(m30);
            hash.Add(m31);
            hash.Add(m32);
            hash.Add(m33);
            return hash.ToHashCode();
        }
        public override string ToString() => string.Join(", ", Values1D.Select(v => v.ToString(CultureInfo.InvariantCulture)));

        public static dmat4 Translate(double x, double y, double z)
        {
            var m = Identity;
            m.m30 = x; m.m31 = y; m.m32 = z;
            return m;
        }
        public static dmat4 Translate(dvec3 v) => Translate(v.x, v.y, v.z);
        public static dmat4 Scale(double x, double y, double z)
        {
            var m = Identity;
            m.m00 = x; m.m11 = y; m.m22 = z;
            return m;
        }
        public static dmat4 Scale(dvec3 v) => Scale(v.x, v.y, v.z);
        public static dmat4 Scale(double s) => Scale(s, s, s);
        /// <summary>Counter-clockwise rotation about the X axis by <paramref name="angle"/> radians.</summary>
        public static dmat4 RotateX(double angle)
        {
            var cos = (double)Math.Cos(angle);
            var sin = (double)Math.Sin(angle);
            var m = Identity;
            m.m11 = cos; m.m12 = sin; m.m21 = -sin; m.m22 = cos;
            return m;
        }
        /// <summary>Counter-clockwise rotation about the Y axis by <paramref name="angle"/> radians.</summary>
        public static dmat4 RotateY(double angle)
        {
            var cos = (double)Math.Cos(angle);
            var sin = (double)Math.Sin(angle);
            var m = Identity;
            m.m22 = cos; m.m20 = sin; m.m02 = -sin; m.m00 = cos;
            return m;
        }
        /// <summary>Counter-clockwise rotation about the Z axis by <paramref name="angle"/> radians.</summary>
        public static dmat4 RotateZ(double angle)
        {
            var cos = (double)Math.Cos(angle);
            var sin = (double)Math.Sin(angle);
            var m = Identity;
            m.m00 = cos; m.m01 = sin; m.m10 = -sin; m.m11 = cos;
            return m;
        }
        /// <summary>Rotation by <paramref name="angle"/> radians about <paramref name="axis"/>.</summary>
        public static dmat4 Rotate(double angle, dvec3 axis) => dquat.FromAxisAngle(angle, axis).ToMat4;
        /// <summary>View matrix of a camera at <paramref name="eye"/> looking at <paramref name="center"/> (right-handed, looking along -z).</summary>
        public static dmat4 LookAt(dvec3 eye, dvec3 center, dvec3 up)
        {
            var f = (center - eye).Normalized;
            var s = dvec3.Cross(f, up).Normalized;
            var u = dvec3.Cross(s, f);
            var m = Identity;
            m.m00 = s.x; m.m10 = s.y; m.m20 = s.z;
            m.m01 = u.x; m.m11 = u.y; m.m21 = u.z;
            m.m02 = -f.x; m.m12 = -f.y; m.m22 = -f.z;
            m.m30 = -dvec3.Dot(s, eye); m.m31 = -dvec3.Dot(u, eye); m.m32 = dvec3.Dot(f, eye);
            return m;
        }
        public dquat ToQuaternion => new dquat(this);

        public static explicit operator double[](dmat4 m) => m.Values1D;
        public static implicit operator dmat4(mat4 m) => new dmat4((double)m.m00, (double)m.m01, (double)m.m02, (double)m.m03, (double)m.m10, (double)m.m11, (double)m.m12, (double)m.m13, (double)m.m20, (double)m.m21, (double)m.m22, (double)m.m23, (double)m.m30, (double)m.m31, (double)m.m32, (double)m.m33);
    }

}
