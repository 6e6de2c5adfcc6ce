// Replacement for the third-party library GlmSharp (not served): the vector types (float vecN, double dvecN, int ivecN) with component-wise arithmetic, swizzles and conversions.
using System.Collections;
using System.Globalization;

namespace GlmSharp
{
    /// <summary>A 2-component vector of float.</summary>
    [Serializable]
    public partial struct vec2 : IReadOnlyList<float>, IEquatable<vec2>
    {
        public float x;
        public float y;

        public vec2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public vec2(float v)
        {
            this.x = v;
            this.y = v;
        }

        public vec2(IReadOnlyList<float> v)
        {
            if (v is null) throw new ArgumentNullException(nameof(v));
            this.x = v.Count > 0 ? v[0] : default;
            this.y = v.Count > 1 ? v[1] : default;
        }

        public vec2(float[] v) : this((IReadOnlyList<float>)v)
        {
        }

        public float this[int index]
        {
            get => index switch
            {
                0 => x,
                1 => y,
                _ => throw new ArgumentOutOfRangeException(nameof(index)),
            };
            set
            {
                switch (index)
                {
                    case 0: x = value; break;
                    case 1: y = value; break;
                    default: throw new ArgumentOutOfRangeException(nameof(index));
                }
            }
        }

        public int Count => 2;

        public float r { get => x; set => x = value; }
        public float g { get => y; set => y = value; }

        public vec2 xy => new vec2(x, y);
        public vec2 rg => new vec2(x, y);
        public vec2 yx => new vec2(y, x);
        public vec2 gr => new vec2(y, x);

        public static vec2 Zero => new vec2(0f);
        public static vec2 Zeros => new vec2(0f);
        public static vec2 Ones => new vec2(1f);
        public static vec2 UnitX => new vec2(1f, 0f);
        public static vec2 UnitY => new vec2(0f, 1f);
        public static vec2 MinValue => new vec2(float.MinValue);
        public static vec2 MaxValue => new vec2(float.MaxValue);
        public static vec2 PositiveInfinity => new vec2(float.PositiveInfinity);
        public static vec2 NegativeInfinity => new vec2(float.NegativeInfinity);
        public static vec2 NaN => new vec2(float.NaN);

        public float[] Values => new[] { x, y };
        public float[] ToArray() => Values;
        public IEnumerator<float> GetEnumerator()
        {
            yield return x;
            yield return y;
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public float LengthSqr => (float)(x * x + y * y);
        public float Length => MathF.Sqrt(LengthSqr);
        public float Norm => Length;
        public float Norm2 => LengthSqr;
        public float Sum => (float)(x + y);
        public float MinElement => Math.Min(x, y);
        public float MaxElement => Math.Max(x, y);
        /// <summary>The vector scaled to length 1 (NaN components for the zero vector).</summary>
        public vec2 Normalized => this / Length;
        /// <summary>The vector scaled to length 1, or the zero vector when its length is 0.</summary>
        public vec2 NormalizedSafe => this == Zero ? Zero : this / Length;
        /// <summary>Angle of the vector to the x axis in radians, in (-π, π].</summary>
        public float Angle => MathF.Atan2(y, x);
        /// <summary>The vector rotated counter-clockwise by the angle (radians).</summary>
        public vec2 Rotated(float angle)
        {
            var cos = (float)MathF.Cos(angle);
            var sin = (float)MathF.Sin(angle);
            return new vec2(x * cos - y * sin, x * sin + y * cos);
        }
        public static vec2 FromAngle(float angle) => new vec2((float)MathF.Cos(angle), (float)MathF.Sin(angle));

        public static vec2 operator +(vec2 l, vec2 r) => new vec2((float)(l.x + r.x), (float)(l.y + r.y));
        public static vec2 operator +(vec2 l, float r) => new vec2((float)(l.x + r), (float)(l.y + r));
        public static vec2 operator +(float l, vec2 r) => new vec2((float)(l + r.x), (float)(l + r.y));
        public static vec2 operator -(vec2 l, vec2 r) => new vec2((float)(l.x - r.x), (float)(l.y - r.y));
        public static vec2 operator -(vec2 l, float r) => new vec2((float)(l.x - r), (float)(l.y - r));
        public static vec2 operator -(float l, vec2 r) => new vec2((float)(l - r.x), (float)(l - r.y));
        public static vec2 operator *(vec2 l, vec2 r) => new vec2((float)(l.x * r.x), (float)(l.y * r.y));
        public static vec2 operator *(vec2 l, float r) => new vec2((float)(l.x * r), (float)(l.y * r));
        public static vec2 operator *(float l, vec2 r) => new vec2((float)(l * r.x), (float)(l * r.y));
        public static vec2 operator /(vec2 l, vec2 r) => new vec2((float)(l.x / r.x), (float)(l.y / r.y));
        public static vec2 operator /(vec2 l, float r) => new vec2((float)(l.x / r), (float)(l.y / r));
        public static vec2 operator /(float l, vec2 r) => new vec2((float)(l / r.x), (float)(l / r.y));
        public static vec2 operator -(vec2 v) => new vec2((float)-v.x, (float)-v.y);
        public static vec2 operator +(vec2 v) => v;
        /// <summary>
        /// This compares with float ==, so a vector holding NaN is never == to itself, while Equals
        /// below, which goes through float.Equals, treats NaN as equal to NaN. In GlmSharp, ==
        /// calls Equals, so the two always agree there.
        /// </summary>
        public static bool operator ==(vec2 l, vec2 r) => l.x == r.x && l.y == r.y;
        public static bool operator !=(vec2 l, vec2 r) => !(l == r);
        public bool Equals(vec2 other) => x.Equals(other.x) && y.Equals(other.y);
        public override bool Equals(object? obj) => obj is vec2 other && Equals(other);
        /// <summary>
        /// HashCode.Combine is seeded once per process, so the same vector hashes differently from
        /// one run to the next. GlmSharp mixes the component hashes with a fixed formula, which
        /// gives the same hash in every run.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => ToString(", ");
        public string ToString(string separator) => string.Join(separator, x.ToString(CultureInfo.InvariantCulture), y.ToString(CultureInfo.InvariantCulture));
        public string ToString(string separator, IFormatProvider provider) => string.Join(separator, x.ToString(provider), y.ToString(provider));

        /// <summary>Parses the text that <see cref="ToString()"/> writes ("x, y, ...", invariant culture).</summary>
        public static vec2 Parse(string s) => Parse(s, ",");
        public static vec2 Parse(string s, string separator) => Parse(s, separator, CultureInfo.InvariantCulture);
        public static vec2 Parse(string s, string separator, IFormatProvider provider)
        {
            if (!TryParse(s, separator, provider, out var result)) throw new FormatException($"'{s}' is not a vec2.");
            return result;
        }
        public static bool TryParse(string s, out vec2 result) => TryParse(s, ",", CultureInfo.InvariantCulture, out result);
        public static bool TryParse(string s, string separator, out vec2 result) => TryParse(s, separator, CultureInfo.InvariantCulture, out result);
        public static bool TryParse(string s, string separator, IFormatProvider provider, out vec2 result)
        {
            result = Zero;
            if (string.IsNullOrWhiteSpace(s)) return false;
            var parts = s.Split(separator);
            if (parts.Length != 2) return false;
            var values = new float[2];
            for (var i = 0; i < 2; i++)
                if (!float.TryParse(parts[i].Trim(), NumberStyles.Float, provider, out values[i])) return false;
            result = new vec2(values);
            return true;
        }

        public static float Dot(vec2 l, vec2 r) => (float)(l.x * r.x + l.y * r.y);
        public static float Distance(vec2 l, vec2 r) => (l - r).Length;
        public static float DistanceSqr(vec2 l, vec2 r) => (l - r).LengthSqr;
        public static vec2 Min(vec2 l, vec2 r) => new vec2(Math.Min(l.x, r.x), Math.Min(l.y, r.y));
        public static vec2 Max(vec2 l, vec2 r) => new vec2(Math.Max(l.x, r.x), Math.Max(l.y, r.y));
        public static vec2 Abs(vec2 v) => new vec2(Math.Abs(v.x), Math.Abs(v.y));
        public static vec2 Clamp(vec2 v, vec2 min, vec2 max) => new vec2(Math.Clamp(v.x, min.x, max.x), Math.Clamp(v.y, min.y, max.y));
        public static vec2 Clamp(vec2 v, float min, float max) => new vec2(Math.Clamp(v.x, min, max), Math.Clamp(v.y, min, max));
        public static vec2 Mix(vec2 a, vec2 b, float t) => a + (b - a) * t;
        public static vec2 Mix(vec2 a, vec2 b, vec2 t) => a + (b - a) * t;
        public static vec2 Lerp(vec2 a, vec2 b, float t) => Mix(a, b, t);
        public static vec2 Floor(vec2 v) => new vec2(MathF.Floor(v.x), MathF.Floor(v.y));
        public static vec2 Ceiling(vec2 v) => new vec2(MathF.Ceiling(v.x), MathF.Ceiling(v.y));
        public static vec2 Round(vec2 v) => new vec2(MathF.Round(v.x), MathF.Round(v.y));
        public static vec2 Sqrt(vec2 v) => new vec2(MathF.Sqrt(v.x), MathF.Sqrt(v.y));
        public static vec2 Truncate(vec2 v) => new vec2(MathF.Truncate(v.x), MathF.Truncate(v.y));
        public static vec2 Normalize(vec2 v) => v.Normalized;

        public static explicit operator float[](vec2 v) => v.Values;
        public static explicit operator vec2(vec3 v) => new vec2((float)v.x, (float)v.y);
        public static explicit operator vec2(vec4 v) => new vec2((float)v.x, (float)v.y);
        public static explicit operator vec2(dvec2 v) => new vec2((float)v.x, (float)v.y);
        public static explicit operator vec2(dvec3 v) => new vec2((float)v.x, (float)v.y);
        public static explicit operator vec2(dvec4 v) => new vec2((float)v.x, (float)v.y);
        public static implicit operator vec2(ivec2 v) => new vec2((float)v.x, (float)v.y);
        public static explicit operator vec2(ivec3 v) => new vec2((float)v.x, (float)v.y);
        public static explicit operator vec2(ivec4 v) => new vec2((float)v.x, (float)v.y);
    }

    /// <summary>A 3-component vector of float.</summary>
    [Serializable]
    public partial struct vec3 : IReadOnlyList<float>, IEquatable<vec3>
    {
        public float x;
        public float y;
        public float z;

        public vec3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public vec3(float v)
        {
            this.x = v;
            this.y = v;
            this.z = v;
        }

        public vec3(IReadOnlyList<float> v)
        {
            if (v is null) throw new ArgumentNullException(nameof(v));
            this.x = v.Count > 0 ? v[0] : default;
            this.y = v.Count > 1 ? v[1] : default;
            this.z = v.Count > 2 ? v[2] : default;
        }

        public vec3(float[] v) : this((IReadOnlyList<float>)v)
        {
        }

        public vec3(vec2 v, float z)
        {
            this.x = v.x;
            this.y = v.y;
            this.z = z;
        }

        public float this[int index]
        {
            get => index switch
            {
                0 => x,
                1 => y,
                2 => z,
                _ => throw new ArgumentOutOfRangeException(nameof(index)),
            };
            set
            {
                switch (index)
                {
                    case 0: x = value; break;
                    case 1: y = value; break;
                    case 2: z = value; break;
                    default: throw new ArgumentOutOfRangeException(nameof(index));
                }
            }
        }

        public int Count => 3;

        public float r { get => x; set => x = value; }
        public float g { get => y; set => y = value; }
        public float b { get => z; set => z = value; }

        public vec2 xy => new vec2(x, y);
        public vec2 rg => new vec2(x, y);
        public vec2 xz => new vec2(x, z);
        public vec2 rb => new vec2(x, z);
        public vec2 yx => new vec2(y, x);
        public vec2 gr => new vec2(y, x);
        public vec2 yz => new vec2(y, z);
        public vec2 gb => new vec2(y, z);
        public vec2 zx => new vec2(z, x);
        public vec2 br => new vec2(z, x);
        public vec2 zy => new vec2(z, y);
        public vec2 bg => new vec2(z, y);
        public vec3 xyz => new vec3(x, y, z);
        public vec3 rgb => new vec3(x, y, z);
        public vec3 xzy => new vec3(x, z, y);
        public vec3 rbg => new vec3(x, z, y);
        public vec3 yxz => new vec3(y, x, z);
        public vec3 grb => new vec3(y, x, z);
        public vec3 yzx => new vec3(y, z, x);
        public vec3 gbr => new vec3(y, z, x);
        public vec3 zxy => new vec3(z, x, y);
        public vec3 brg => new vec3(z, x, y);
        public vec3 zyx => new vec3(z, y, x);
        public vec3 bgr => new vec3(z, y, x);

        public static vec3 Zero => new vec3(0f);
        public static vec3 Zeros => new vec3(0f);
        public static vec3 Ones => new vec3(1f);
        public static vec3 UnitX => new vec3(1f, 0f, 0f);
        public static vec3 UnitY => new vec3(0f, 1f, 0f);
        public static vec3 UnitZ => new vec3(0f, 0f, 1f);
        public static vec3 MinValue => new vec3(float.MinValue);
        public static vec3 MaxValue => new vec3(float.MaxValue);
        public static vec3 PositiveInfinity => new vec3(float.PositiveInfinity);
        public static vec3 NegativeInfinity => new vec3(float.NegativeInfinity);
        public static vec3 NaN => new vec3(float.NaN);

        public float[] Values => new[] { x, y, z };
        public float[] ToArray() => Values;
        public IEnumerator<float> GetEnumerator()
        {
            yield return x;
            yield return y;
            yield return z;
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public float LengthSqr => (float)(x * x + y * y + z * z);
        public float Length => MathF.Sqrt(LengthSqr);
        public float Norm => Length;
        public float Norm2 => LengthSqr;
        public float Sum => (float)(x + y + z);
        public float MinElement => Math.Min(Math.Min(x, y), z);
        public float MaxElement => Math.Max(Math.Max(x, y), z);
        /// <summary>The vector scaled to length 1 (NaN components for the zero vector).</summary>
        public vec3 Normalized => this / Length;
        /// <summary>The vector scaled to length 1, or the zero vector when its length is 0.</summary>
        public vec3 NormalizedSafe => this == Zero ? Zero : this / Length;

        public static vec3 operator +(vec3 l, vec3 r) => new vec3((float)(l.x + r.x), (float)(l.y + r.y), (float)(l.z + r.z));
        public static vec3 operator +(vec3 l, float r) => new vec3((float)(l.x + r), (float)(l.y + r), (float)(l.z + r));
        public static vec3 operator +(float l, vec3 r) => new vec3((float)(l + r.x), (float)(l + r.y), (float)(l + r.z));
        public static vec3 operator -(vec3 l, vec3 r) => new vec3((float)(l.x - r.x), (float)(l.y - r.y), (float)(l.z - r.z));
        public static vec3 operator -(vec3 l, float r) => new vec3((float)(l.x - r), (float)(l.y - r), (float)(l.z - r));
        public static vec3 operator -(float l, vec3 r) => new vec3((float)(l - r.x), (float)(l - r.y), (float)(l - r.z));
        public static vec3 operator *(vec3 l, vec3 r) => new vec3((float)(l.x * r.x), (float)(l.y * r.y), (float)(l.z * r.z));
        public static vec3 operator *(vec3 l, float r) => new vec3((float)(l.x * r), (float)(l.y * r), (float)(l.z * r));
        public static vec3 operator *(float l, vec3 r) => new vec3((float)(l * r.x), (float)(l * r.y), (float)(l * r.z));
        public static vec3 operator /(vec3 l, vec3 r) => new vec3((float)(l.x / r.x), (float)(l.y / r.y), (float)(l.z / r.z));
        public static vec3 operator /(vec3 l, float r) => new vec3((float)(l.x / r), (float)(l.y / r), (float)(l.z / r));
        public static vec3 operator /(float l, vec3 r) => new vec3((float)(l / r.x), (float)(l / r.y), (float)(l / r.z));
        public static vec3 operator -(vec3 v) => new vec3((float)-v.x, (float)-v.y, (float)-v.z);
        public static vec3 operator +(vec3 v) => v;
        /// <summary>
        /// As in vec2, a NaN component makes this false even for the same vector, where GlmSharp's
        /// ==, which calls Equals, gives true.
        /// </summary>
        public static bool operator ==(vec3 l, vec3 r) => l.x == r.x && l.y == r.y && l.z == r.z;
        public static bool operator !=(vec3 l, vec3 r) => !(l == r);
        public bool Equals(vec3 other) => x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z);
        public override bool Equals(object? obj) => obj is vec3 other && Equals(other);
        /// <summary>
        /// The hash is seeded per process as in vec2, so it changes between runs, unlike GlmSharp's
        /// fixed formula.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => ToString(", ");
        public string ToString(string separator) => string.Join(separator, x.ToString(CultureInfo.InvariantCulture), y.ToString(CultureInfo.InvariantCulture), z.ToString(CultureInfo.InvariantCulture));
        public string ToString(string separator, IFormatProvider provider) => string.Join(separator, x.ToString(provider), y.ToString(provider), z.ToString(provider));

        /// <summary>Parses the text that <see cref="ToString()"/> writes ("x, y, ...", invariant culture).</summary>
        public static vec3 Parse(string s) => Parse(s, ",");
        public static vec3 Parse(string s, string separator) => Parse(s, separator, CultureInfo.InvariantCulture);
        public static vec3 Parse(string s, string separator, IFormatProvider provider)
        {
            if (!TryParse(s, separator, provider, out var result)) throw new FormatException($"'{s}' is not a vec3.");
            return result;
        }
        public static bool TryParse(string s, out vec3 result) => TryParse(s, ",", CultureInfo.InvariantCulture, out result);
        public static bool TryParse(string s, string separator, out vec3 result) => TryParse(s, separator, CultureInfo.InvariantCulture, out result);
        public static bool TryParse(string s, string separator, IFormatProvider provider, out vec3 result)
        {
            result = Zero;
            if (string.IsNullOrWhiteSpace(s)) return false;
            var parts = s.Split(separator);
            if (parts.Length != 3) return false;
            var values = new float[3];
            for (var i = 0; i < 3; i++)
                if (!float.TryParse(parts[i].Trim(), NumberStyles.Float, provider, out values[i])) return false;
            result = new vec3(values);
            return true;
        }

        public static float Dot(vec3 l, vec3 r) => (float)(l.x * r.x + l.y * r.y + l.z * r.z);
        public static vec3 Cross(vec3 l, vec3 r) => new vec3(l.y * r.z - l.z * r.y, l.z * r.x - l.x * r.z, l.x * r.y - l.y * r.x);
        public static float Distance(vec3 l, vec3 r) => (l - r).Length;
        public static float DistanceSqr(vec3 l, vec3 r) => (l - r).LengthSqr;
        public static vec3 Min(vec3 l, vec3 r) => new vec3(Math.Min(l.x, r.x), Math.Min(l.y, r.y), Math.Min(l.z, r.z));
        public static vec3 Max(vec3 l, vec3 r) => new vec3(Math.Max(l.x, r.x), Math.Max(l.y, r.y), Math.Max(l.z, r.z));
        public static vec3 Abs(vec3 v) => new vec3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
        public static vec3 Clamp(vec3 v, vec3 min, vec3 max) => new vec3(Math.Clamp(v.x, min.x, max.x), Math.Clamp(v.y, min.y, max.y), Math.Clamp(v.z, min.z, max.z));
        public static vec3 Clamp(vec3 v, float min, float max) => new vec3(Math.Clamp(v.x, min, max), Math.Clamp(v.y, min, max), Math.Clamp(v.z, min, max));
        public static vec3 Mix(vec3 a, vec3 b, float t) => a + (b - a) * t;
        public static vec3 Mix(vec3 a, vec3 b, vec3 t) => a + (b - a) * t;
        public static vec3 Lerp(vec3 a, vec3 b, float t) => Mix(a, b, t);
        public static vec3 Floor(vec3 v) => new vec3(MathF.Floor(v.x), MathF.Floor(v.y), MathF.Floor(v.z));
        public static vec3 Ceiling(vec3 v) => new vec3(MathF.Ceiling(v.x), MathF.Ceiling(v.y), MathF.Ceiling(v.z));
        public static vec3 Round(vec3 v) => new vec3(MathF.Round(v.x), MathF.Round(v.y), MathF.Round(v.z));
        public static vec3 Sqrt(vec3 v) => new vec3(MathF.Sqrt(v.x), MathF.Sqrt(v.y), MathF.Sqrt(v.z));
        public static vec3 Truncate(vec3 v) => new vec3(MathF.Truncate(v.x), MathF.Truncate(v.y), MathF.Truncate(v.z));
        public static vec3 Normalize(vec3 v) => v.Normalized;

        public static explicit operator float[](vec3 v) => v.Values;
        public static explicit operator vec3(vec2 v) => new vec3((float)v.x, (float)v.y, 0f);
        public static explicit operator vec3(vec4 v) => new vec3((float)v.x, (float)v.y, (float)v.z);
        public static explicit operator vec3(dvec2 v) => new vec3((float)v.x, (float)v.y, 0f);
        public static explicit operator vec3(dvec3 v) => new vec3((float)v.x, (float)v.y, (float)v.z);
        public static explicit operator vec3(dvec4 v) => new vec3((float)v.x, (float)v.y, (float)v.z);
        public static explicit operator vec3(ivec2 v) => new vec3((float)v.x, (float)v.y, 0f);
        public static implicit operator vec3(ivec3 v) => new vec3((float)v.x, (float)v.y, (float)v.z);
        public static explicit operator vec3(ivec4 v) => new vec3((float)v.x, (float)v.y, (float)v.z);
    }

    /// <summary>A 4-component vector of float.</summary>
    [Serializable]
    public partial struct vec4 : IReadOnlyList<float>, IEquatable<vec4>
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public vec4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public vec4(float v)
        {
            this.x = v;
            this.y = v;
            this.z = v;
            this.w = v;
        }

        public vec4(IReadOnlyList<float> v)
        {
            if (v is null) throw new ArgumentNullException(nameof(v));
            this.x = v.Count > 0 ? v[0] : default;
            this.y = v.Count > 1 ? v[1] : default;
            this.z = v.Count > 2 ? v[2] : default;
            this.w = v.Count > 3 ? v[3] : default;
        }

        public vec4(float[] v) : this((IReadOnlyList<float>)v)
        {
        }

        public vec4(vec2 v, float z, float w)
        {
            this.x = v.x;
            this.y = v.y;
            this.z = z;
            this.w = w;
        }

        public vec4(vec3 v, float w)
        {
            this.x = v.x;
            this.y = v.y;
            this.z = v.z;
            this.w = w;
        }

        public float this[int index]
        {
            get => index switch
            {
                0 => x,
                1 => y,
                2 => z,
                3 => w,
                _ => throw new ArgumentOutOfRangeException(nameof(index)),
            };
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

        public float r { get => x; set => x = value; }
        public float g { get => y; set => y = value; }
        public float b { get => z; set => z = value; }
        public float a { get => w; set => w = value; }

        public vec2 xy => new vec2(x, y);
        public vec2 rg => new vec2(x, y);
        public vec2 xz => new vec2(x, z);
        public vec2 rb => new vec2(x, z);
        public vec2 xw => new vec2(x, w);
        public vec2 ra => new vec2(x, w);
        public vec2 yx => new vec2(y, x);
        public vec2 gr => new vec2(y, x);
        public vec2 yz => new vec2(y, z);
        public vec2 gb => new vec2(y, z);
        public vec2 yw => new vec2(y, w);
        public vec2 ga => new vec2(y, w);
        public vec2 zx => new vec2(z, x);
        public vec2 br => new vec2(z, x);
        public vec2 zy => new vec2(z, y);
        public vec2 bg => new vec2(z, y);
        public vec2 zw => new vec2(z, w);
        public vec2 ba => new vec2(z, w);
        public vec2 wx => new vec2(w, x);
        public vec2 ar => new vec2(w, x);
        public vec2 wy => new vec2(w, y);
        public vec2 ag => new vec2(w, y);
        public vec2 wz => new vec2(w, z);
        public vec2 ab => new vec2(w, z);
        public vec3 xyz => new vec3(x, y, z);
        public vec3 rgb => new vec3(x, y, z);
        public vec3 xyw => new vec3(x, y, w);
        public vec3 rga => new vec3(x, y, w);
        public vec3 xzy => new vec3(x, z, y);
        public vec3 rbg => new vec3(x, z, y);
        public vec3 xzw => new vec3(x, z, w);
        public vec3 rba => new vec3(x, z, w);
        public vec3 xwy => new vec3(x, w, y);
        public vec3 rag => new vec3(x, w, y);
        public vec3 xwz => new vec3(x, w, z);
        public vec3 rab => new vec3(x, w, z);
        public vec3 yxz => new vec3(y, x, z);
        public vec3 grb => new vec3(y, x, z);
        public vec3 yxw => new vec3(y, x, w);
        public vec3 gra => new vec3(y, x, w);
        public vec3 yzx => new vec3(y, z, x);
        public vec3 gbr => new vec3(y, z, x);
        public vec3 yzw => new vec3(y, z, w);
        public vec3 gba => new vec3(y, z, w);
        public vec3 ywx => new vec3(y, w, x);
        public vec3 gar => new vec3(y, w, x);
        public vec3 ywz => new vec3(y, w, z);
        public vec3 gab => new vec3(y, w, z);
        public vec3 zxy => new vec3(z, x, y);
        public vec3 brg => new vec3(z, x, y);
        public vec3 zxw => new vec3(z, x, w);
        public vec3 bra => new vec3(z, x, w);
        public vec3 zyx => new vec3(z, y, x);
        public vec3 bgr => new vec3(z, y, x);
        public vec3 zyw => new vec3(z, y, w);
        public vec3 bga => new vec3(z, y, w);
        public vec3 zwx => new vec3(z, w, x);
        public vec3 bar => new vec3(z, w, x);
        public vec3 zwy => new vec3(z, w, y);
        public vec3 bag => new vec3(z, w, y);
        public vec3 wxy => new vec3(w, x, y);
        public vec3 arg => new vec3(w, x, y);
        public vec3 wxz => new vec3(w, x, z);
        public vec3 arb => new vec3(w, x, z);
        public vec3 wyx => new vec3(w, y, x);
        public vec3 agr => new vec3(w, y, x);
        public vec3 wyz => new vec3(w, y, z);
        public vec3 agb => new vec3(w, y, z);
        public vec3 wzx => new vec3(w, z, x);
        public vec3 abr => new vec3(w, z, x);
        public vec3 wzy => new vec3(w, z, y);
        public vec3 abg => new vec3(w, z, y);
        public vec4 xyzw => new vec4(x, y, z, w);
        public vec4 rgba => new vec4(x, y, z, w);
        public vec4 xywz => new vec4(x, y, w, z);
        public vec4 rgab => new vec4(x, y, w, z);
        public vec4 xzyw => new vec4(x, z, y, w);
        public vec4 rbga => new vec4(x, z, y, w);
        public vec4 xzwy => new vec4(x, z, w, y);
        public vec4 rbag => new vec4(x, z, w, y);
        public vec4 xwyz => new vec4(x, w, y, z);
        public vec4 ragb => new vec4(x, w, y, z);
        public vec4 xwzy => new vec4(x, w, z, y);
        public vec4 rabg => new vec4(x, w, z, y);
        public vec4 yxzw => new vec4(y, x, z, w);
        public vec4 grba => new vec4(y, x, z, w);
        public vec4 yxwz => new vec4(y, x, w, z);
        public vec4 grab => new vec4(y, x, w, z);
        public vec4 yzxw => new vec4(y, z, x, w);
        public vec4 gbra => new vec4(y, z, x, w);
        public vec4 yzwx => new vec4(y, z, w, x);
        public vec4 gbar => new vec4(y, z, w, x);
        public vec4 ywxz => new vec4(y, w, x, z);
        public vec4 garb => new vec4(y, w, x, z);
        public vec4 ywzx => new vec4(y, w, z, x);
        public vec4 gabr => new vec4(y, w, z, x);
        public vec4 zxyw => new vec4(z, x, y, w);
        public vec4 brga => new vec4(z, x, y, w);
        public vec4 zxwy => new vec4(z, x, w, y);
        public vec4 brag => new vec4(z, x, w, y);
        public vec4 zyxw => new vec4(z, y, x, w);
        public vec4 bgra => new vec4(z, y, x, w);
        public vec4 zywx => new vec4(z, y, w, x);
        public vec4 bgar => new vec4(z, y, w, x);
        public vec4 zwxy => new vec4(z, w, x, y);
        public vec4 barg => new vec4(z, w, x, y);
        public vec4 zwyx => new vec4(z, w, y, x);
        public vec4 bagr => new vec4(z, w, y, x);
        public vec4 wxyz => new vec4(w, x, y, z);
        public vec4 argb => new vec4(w, x, y, z);
        public vec4 wxzy => new vec4(w, x, z, y);
        public vec4 arbg => new vec4(w, x, z, y);
        public vec4 wyxz => new vec4(w, y, x, z);
        public vec4 agrb => new vec4(w, y, x, z);
        public vec4 wyzx => new vec4(w, y, z, x);
        public vec4 agbr => new vec4(w, y, z, x);
        public vec4 wzxy => new vec4(w, z, x, y);
        public vec4 abrg => new vec4(w, z, x, y);
        public vec4 wzyx => new vec4(w, z, y, x);
        public vec4 abgr => new vec4(w, z, y, x);

        public static vec4 Zero => new vec4(0f);
        public static vec4 Zeros => new vec4(0f);
        public static vec4 Ones => new vec4(1f);
        public static vec4 UnitX => new vec4(1f, 0f, 0f, 0f);
        public static vec4 UnitY => new vec4(0f, 1f, 0f, 0f);
        public static vec4 UnitZ => new vec4(0f, 0f, 1f, 0f);
        public static vec4 UnitW => new vec4(0f, 0f, 0f, 1f);
        public static vec4 MinValue => new vec4(float.MinValue);
        public static vec4 MaxValue => new vec4(float.MaxValue);
        public static vec4 PositiveInfinity => new vec4(float.PositiveInfinity);
        public static vec4 NegativeInfinity => new vec4(float.NegativeInfinity);
        public static vec4 NaN => new vec4(float.NaN);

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

        public float LengthSqr => (float)(x * x + y * y + z * z + w * w);
        public float Length => MathF.Sqrt(LengthSqr);
        public float Norm => Length;
        public float Norm2 => LengthSqr;
        public float Sum => (float)(x + y + z + w);
        public float MinElement => Math.Min(Math.Min(Math.Min(x, y), z), w);
        public float MaxElement => Math.Max(Math.Max(Math.Max(x, y), z), w);
        /// <summary>The vector scaled to length 1 (NaN components for the zero vector).</summary>
        public vec4 Normalized => this / Length;
        /// <summary>The vector scaled to length 1, or the zero vector when its length is 0.</summary>
        public vec4 NormalizedSafe => this == Zero ? Zero : this / Length;

        public static vec4 operator +(vec4 l, vec4 r) => new vec4((float)(l.x + r.x), (float)(l.y + r.y), (float)(l.z + r.z), (float)(l.w + r.w));
        public static vec4 operator +(vec4 l, float r) => new vec4((float)(l.x + r), (float)(l.y + r), (float)(l.z + r), (float)(l.w + r));
        public static vec4 operator +(float l, vec4 r) => new vec4((float)(l + r.x), (float)(l + r.y), (float)(l + r.z), (float)(l + r.w));
        public static vec4 operator -(vec4 l, vec4 r) => new vec4((float)(l.x - r.x), (float)(l.y - r.y), (float)(l.z - r.z), (float)(l.w - r.w));
        public static vec4 operator -(vec4 l, float r) => new vec4((float)(l.x - r), (float)(l.y - r), (float)(l.z - r), (float)(l.w - r));
        public static vec4 operator -(float l, vec4 r) => new vec4((float)(l - r.x), (float)(l - r.y), (float)(l - r.z), (float)(l - r.w));
        public static vec4 operator *(vec4 l, vec4 r) => new vec4((float)(l.x * r.x), (float)(l.y * r.y), (float)(l.z * r.z), (float)(l.w * r.w));
        public static vec4 operator *(vec4 l, float r) => new vec4((float)(l.x * r), (float)(l.y * r), (float)(l.z * r), (float)(l.w * r));
        public static vec4 operator *(float l, vec4 r) => new vec4((float)(l * r.x), (float)(l * r.y), (float)(l * r.z), (float)(l * r.w));
        public static vec4 operator /(vec4 l, vec4 r) => new vec4((float)(l.x / r.x), (float)(l.y / r.y), (float)(l.z / r.z), (float)(l.w / r.w));
        public static vec4 operator /(vec4 l, float r) => new vec4((float)(l.x / r), (float)(l.y / r), (float)(l.z / r), (float)(l.w / r));
        public static vec4 operator /(float l, vec4 r) => new vec4((float)(l / r.x), (float)(l / r.y), (float)(l / r.z), (float)(l / r.w));
        public static vec4 operator -(vec4 v) => new vec4((float)-v.x, (float)-v.y, (float)-v.z, (float)-v.w);
        public static vec4 operator +(vec4 v) => v;
        /// <summary>
        /// As in vec2, a NaN component makes this false even for the same vector, where GlmSharp's
        /// ==, which calls Equals, gives true.
        /// </summary>
        public static bool operator ==(vec4 l, vec4 r) => l.x == r.x && l.y == r.y && l.z == r.z && l.w == r.w;
        public static bool operator !=(vec4 l, vec4 r) => !(l == r);
        public bool Equals(vec4 other) => x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z) && w.Equals(other.w);
        public override bool Equals(object? obj) => obj is vec4 other && Equals(other);
        /// <summary>
        /// The hash is seeded per process as in vec2, so it changes between runs, unlike GlmSharp's
        /// fixed formula.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
        public override string ToString() => ToString(", ");
        public string ToString(string separator) => string.Join(separator, x.ToString(CultureInfo.InvariantCulture), y.ToString(CultureInfo.InvariantCulture), z.ToString(CultureInfo.InvariantCulture), w.ToString(CultureInfo.InvariantCulture));
        public string ToString(string separator, IFormatProvider provider) => string.Join(separator, x.ToString(provider), y.ToString(provider), z.ToString(provider), w.ToString(provider));

        /// <summary>Parses the text that <see cref="ToString()"/> writes ("x, y, ...", invariant culture).</summary>
        public static vec4 Parse(string s) => Parse(s, ",");
        public static vec4 Parse(string s, string separator) => Parse(s, separator, CultureInfo.InvariantCulture);
        public static vec4 Parse(string s, string separator, IFormatProvider provider)
        {
            if (!TryParse(s, separator, provider, out var result)) throw new FormatException($"'{s}' is not a vec4.");
            return result;
        }
        public static bool TryParse(string s, out vec4 result) => TryParse(s, ",", CultureInfo.InvariantCulture, out result);
        public static bool TryParse(string s, string separator, out vec4 result) => TryParse(s, separator, CultureInfo.InvariantCulture, out result);
        public static bool TryParse(string s, string separator, IFormatProvider provider, out vec4 result)
        {
            result = Zero;
            if (string.IsNullOrWhiteSpace(s)) return false;
            var parts = s.Split(separator);
            if (parts.Length != 4) return false;
            var values = new float[4];
            for (var i = 0; i < 4; i++)
                if (!float.TryParse(parts[i].Trim(), NumberStyles.Float, provider, out values[i])) return false;
            result = new vec4(values);
            return true;
        }

        public static float Dot(vec4 l, vec4 r) => (float)(l.x * r.x + l.y * r.y + l.z * r.z + l.w * r.w);
        public static float Distance(vec4 l, vec4 r) => (l - r).Length;
        public static float DistanceSqr(vec4 l, vec4 r) => (l - r).LengthSqr;
        public static vec4 Min(vec4 l, vec4 r) => new vec4(Math.Min(l.x, r.x), Math.Min(l.y, r.y), Math.Min(l.z, r.z), Math.Min(l.w, r.w));
        public static vec4 Max(vec4 l, vec4 r) => new vec4(Math.Max(l.x, r.x), Math.Max(l.y, r.y), Math.Max(l.z, r.z), Math.Max(l.w, r.w));
        public static vec4 Abs(vec4 v) => new vec4(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z), Math.Abs(v.w));
        public static vec4 Clamp(vec4 v, vec4 min, vec4 max) => new vec4(Math.Clamp(v.x, min.x, max.x), Math.Clamp(v.y, min.y, max.y), Math.Clamp(v.z, min.z, max.z), Math.Clamp(v.w, min.w, max.w));
        public static vec4 Clamp(vec4 v, float min, float max) => new vec4(Math.Clamp(v.x, min, max), Math.Clamp(v.y, min, max), Math.Clamp(v.z, min, max), Math.Clamp(v.w, min, max));
        public static vec4 Mix(vec4 a, vec4 b, float t) => a + (b - a) * t;
        public static vec4 Mix(vec4 a, vec4 b, vec4 t) => a + (b - a) * t;
        public static vec4 Lerp(vec4 a, vec4 b, float t) => Mix(a, b, t);
        public static vec4 Floor(vec4 v) => new vec4(MathF.Floor(v.x), MathF.Floor(v.y), MathF.Floor(v.z), MathF.Floor(v.w));
        public static vec4 Ceiling(vec4 v) => new vec4(MathF.Ceiling(v.x), MathF.Ceiling(v.y), MathF.Ceiling(v.z), MathF.Ceiling(v.w));
        public static vec4 Round(vec4 v) => new vec4(MathF.Round(v.x), MathF.Round(v.y), MathF.Round(v.z), MathF.Round(v.w));
        public static vec4 Sqrt(vec4 v) => new vec4(MathF.Sqrt(v.x), MathF.Sqrt(v.y), MathF.Sqrt(v.z), MathF.Sqrt(v.w));
        public static vec4 Truncate(vec4 v) => new vec4(MathF.Truncate(v.x), MathF.Truncate(v.y), MathF.Truncate(v.z), MathF.Truncate(v.w));
        public static vec4 Normalize(vec4 v) => v.Normalized;

        public static explicit operator float[](vec4 v) => v.Values;
        public static explicit operator vec4(vec2 v) => new vec4((float)v.x, (float)v.y, 0f, 0f);
        public static explicit operator vec4(vec3 v) => new vec4((float)v.x, (float)v.y, (float)v.z, 0f);
        public static explicit operator vec4(dvec2 v) => new vec4((float)v.x, (float)v.y, 0f, 0f);
        public static explicit operator vec4(dvec3 v) => new vec4((float)v.x, (float)v.y, (float)v.z, 0f);
        public static explicit operator vec4(dvec4 v) => new vec4((float)v.x, (float)v.y, (float)v.z, (float)v.w);
        public static explicit operator vec4(ivec2 v) => new vec4((float)v.x, (float)v.y, 0f, 0f);
        public static explicit operator vec4(ivec3 v) => new vec4((float)v.x, (float)v.y, (float)v.z, 0f);
        public static implicit operator vec4(ivec4 v) => new vec4((float)v.x, (float)v.y, (float)v.z, (float)v.w);
    }

    /// <summary>A 2-component vector of double.</summary>
    [Serializable]
    public partial struct dvec2 : IReadOnlyList<double>, IEquatable<dvec2>
    {
        public double x;
        public double y;

        public dvec2(double x, double y)
        {
            this.x = x;
            this.y = y;
        }

        public dvec2(double v)
        {
            this.x = v;
            this.y = v;
        }

        public dvec2(IReadOnlyList<double> v)
        {
            if (v is null) throw new ArgumentNullException(nameof(v));
            this.x = v.Count > 0 ? v[0] : default;
            this.y = v.Count > 1 ? v[1] : default;
        }

        public dvec2(double[] v) : this((IReadOnlyList<double>)v)
        {
        }

        public double this[int index]
        {
            get => index switch
            {
                0 => x,
                1 => y,
                _ => throw new ArgumentOutOfRangeException(nameof(index)),
            };
            set
            {
                switch (index)
                {
                    case 0: x = value; break;
                    case 1: y = value; break;
                    default: throw new ArgumentOutOfRangeException(nameof(index));
                }
            }
        }

        public int Count => 2;

        public double r { get => x; set => x = value; }
        public double g { get => y; set => y = value; }

        public dvec2 xy => new dvec2(x, y);
        public dvec2 rg => new dvec2(x, y);
        public dvec2 yx => new dvec2(y, x);
        public dvec2 gr => new dvec2(y, x);

        public static dvec2 Zero => new dvec2(0.0);
        public static dvec2 Zeros => new dvec2(0.0);
        public static dvec2 Ones => new dvec2(1.0);
        public static dvec2 UnitX => new dvec2(1.0, 0.0);
        public static dvec2 UnitY => new dvec2(0.0, 1.0);
        public static dvec2 MinValue => new dvec2(double.MinValue);
        public static dvec2 MaxValue => new dvec2(double.MaxValue);
        public static dvec2 PositiveInfinity => new dvec2(double.PositiveInfinity);
        public static dvec2 NegativeInfinity => new dvec2(double.NegativeInfinity);
        public static dvec2 NaN => new dvec2(double.NaN);

        public double[] Values => new[] { x, y };
        public double[] ToArray() => Values;
        public IEnumerator<double> GetEnumerator()
        {
            yield return x;
            yield return y;
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public double LengthSqr => (double)(x * x + y * y);
        public double Length => Math.Sqrt(LengthSqr);
        public double Norm => Length;
        public double Norm2 => LengthSqr;
        public double Sum => (double)(x + y);
        public double MinElement => Math.Min(x, y);
        public double MaxElement => Math.Max(x, y);
        /// <summary>The vector scaled to length 1 (NaN components for the zero vector).</summary>
        public dvec2 Normalized => this / Length;
        /// <summary>The vector scaled to length 1, or the zero vector when its length is 0.</summary>
        public dvec2 NormalizedSafe => this == Zero ? Zero : this / Length;
        /// <summary>Angle of the vector to the x axis in radians, in (-π, π].</summary>
        public double Angle => Math.Atan2(y, x);
        /// <summary>The vector rotated counter-clockwise by the angle (radians).</summary>
        public dvec2 Rotated(double angle)
        {
            var cos = (double)Math.Cos(angle);
            var sin = (double)Math.Sin(angle);
            return new dvec2(x * cos - y * sin, x * sin + y * cos);
        }
        public static dvec2 FromAngle(double angle) => new dvec2((double)Math.Cos(angle), (double)Math.Sin(angle));

        public static dvec2 operator +(dvec2 l, dvec2 r) => new dvec2((double)(l.x + r.x), (double)(l.y + r.y));
        public static dvec2 operator +(dvec2 l, double r) => new dvec2((double)(l.x + r), (double)(l.y + r));
        public static dvec2 operator +(double l, dvec2 r) => new dvec2((double)(l + r.x), (double)(l + r.y));
        public static dvec2 operator -(dvec2 l, dvec2 r) => new dvec2((double)(l.x - r.x), (double)(l.y - r.y));
        public static dvec2 operator -(dvec2 l, double r) => new dvec2((double)(l.x - r), (double)(l.y - r));
        public static dvec2 operator -(double l, dvec2 r) => new dvec2((double)(l - r.x), (double)(l - r.y));
        public static dvec2 operator *(dvec2 l, dvec2 r) => new dvec2((double)(l.x * r.x), (double)(l.y * r.y));
        public static dvec2 operator *(dvec2 l, double r) => new dvec2((double)(l.x * r), (double)(l.y * r));
        public static dvec2 operator *(double l, dvec2 r) => new dvec2((double)(l * r.x), (double)(l * r.y));
        public static dvec2 operator /(dvec2 l, dvec2 r) => new dvec2((double)(l.x / r.x), (double)(l.y / r.y));
        public static dvec2 operator /(dvec2 l, double r) => new dvec2((double)(l.x / r), (double)(l.y / r));
        public static dvec2 operator /(double l, dvec2 r) => new dvec2((double)(l / r.x), (double)(l / r.y));
        public static dvec2 operator -(dvec2 v) => new dvec2((double)-v.x, (double)-v.y);
        public static dvec2 operator +(dvec2 v) => v;
        /// <summary>
        /// Double == makes a vector with a NaN component unequal to itself, while Equals and
        /// GlmSharp's ==, which calls Equals, give true.
        /// </summary>
        public static bool operator ==(dvec2 l, dvec2 r) => l.x == r.x && l.y == r.y;
        public static bool operator !=(dvec2 l, dvec2 r) => !(l == r);
        public bool Equals(dvec2 other) => x.Equals(other.x) && y.Equals(other.y);
        public override bool Equals(object? obj) => obj is dvec2 other && Equals(other);
        /// <summary>
        /// The hash is seeded per process as in vec2, so it changes between runs, unlike GlmSharp's
        /// fixed formula.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => ToString(", ");
        public string ToString(string separator) => string.Join(separator, x.ToString(CultureInfo.InvariantCulture), y.ToString(CultureInfo.InvariantCulture));
        public string ToString(string separator, IFormatProvider provider) => string.Join(separator, x.ToString(provider), y.ToString(provider));

        /// <summary>Parses the text that <see cref="ToString()"/> writes ("x, y, ...", invariant culture).</summary>
        public static dvec2 Parse(string s) => Parse(s, ",");
        public static dvec2 Parse(string s, string separator) => Parse(s, separator, CultureInfo.InvariantCulture);
        public static dvec2 Parse(string s, string separator, IFormatProvider provider)
        {
            if (!TryParse(s, separator, provider, out var result)) throw new FormatException($"'{s}' is not a dvec2.");
            return result;
        }
        public static bool TryParse(string s, out dvec2 result) => TryParse(s, ",", CultureInfo.InvariantCulture, out result);
        public static bool TryParse(string s, string separator, out dvec2 result) => TryParse(s, separator, CultureInfo.InvariantCulture, out result);
        public static bool TryParse(string s, string separator, IFormatProvider provider, out dvec2 result)
        {
            result = Zero;
            if (string.IsNullOrWhiteSpace(s)) return false;
            var parts = s.Split(separator);
            if (parts.Length != 2) return false;
            var values = new double[2];
            for (var i = 0; i < 2; i++)
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, provider, out values[i])) return false;
            result = new dvec2(values);
            return true;
        }

        public static double Dot(dvec2 l, dvec2 r) => (double)(l.x * r.x + l.y * r.y);
        public static double Distance(dvec2 l, dvec2 r) => (l - r).Length;
        public static double DistanceSqr(dvec2 l, dvec2 r) => (l - r).LengthSqr;
        public static dvec2 Min(dvec2 l, dvec2 r) => new dvec2(Math.Min(l.x, r.x), Math.Min(l.y, r.y));
        public static dvec2 Max(dvec2 l, dvec2 r) => new dvec2(Math.Max(l.x, r.x), Math.Max(l.y, r.y));
        public static dvec2 Abs(dvec2 v) => new dvec2(Math.Abs(v.x), Math.Abs(v.y));
        public static dvec2 Clamp(dvec2 v, dvec2 min, dvec2 max) => new dvec2(Math.Clamp(v.x, min.x, max.x), Math.Clamp(v.y, min.y, max.y));
        public static dvec2 Clamp(dvec2 v, double min, double max) => new dvec2(Math.Clamp(v.x, min, max), Math.Clamp(v.y, min, max));
        public static dvec2 Mix(dvec2 a, dvec2 b, double t) => a + (b - a) * t;
        public static dvec2 Mix(dvec2 a, dvec2 b, dvec2 t) => a + (b - a) * t;
        public static dvec2 Lerp(dvec2 a, dvec2 b, double t) => Mix(a, b, t);
        public static dvec2 Floor(dvec2 v) => new dvec2(Math.Floor(v.x), Math.Floor(v.y));
        public static dvec2 Ceiling(dvec2 v) => new dvec2(Math.Ceiling(v.x), Math.Ceiling(v.y));
        public static dvec2 Round(dvec2 v) => new dvec2(Math.Round(v.x), Math.Round(v.y));
        public static dvec2 Sqrt(dvec2 v) => new dvec2(Math.Sqrt(v.x), Math.Sqrt(v.y));
        public static dvec2 Truncate(dvec2 v) => new dvec2(Math.Truncate(v.x), Math.Truncate(v.y));
        public static dvec2 Normalize(dvec2 v) => v.Normalized;

        public static explicit operator double[](dvec2 v) => v.Values;
        public static implicit operator dvec2(vec2 v) => new dvec2((double)v.x, (double)v.y);
        public static explicit operator dvec2(vec3 v) => new dvec2((double)v.x, (double)v.y);
        public static explicit operator dvec2(vec4 v) => new dvec2((double)v.x, (double)v.y);
        public static explicit operator dvec2(dvec3 v) => new dvec2((double)v.x, (double)v.y);
        public static explicit operator dvec2(dvec4 v) => new dvec2((double)v.x, (double)v.y);
        public static implicit operator dvec2(ivec2 v) => new dvec2((double)v.x, (double)v.y);
        public static explicit operator dvec2(ivec3 v) => new dvec2((double)v.x, (double)v.y);
        public static explicit operator dvec2(ivec4 v) => new dvec2((double)v.x, (double)v.y);
    }

    /// <summary>A 3-component vector of double.</summary>
    [Serializable]
    public partial struct dvec3 : IReadOnlyList<double>, IEquatable<dvec3>
    {
        public double x;
        public double y;
        public double z;

        public dvec3(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public dvec3(double v)
        {
            this.x = v;
            this.y = v;
            this.z = v;
        }

        public dvec3(IReadOnlyList<double> v)
        {
            if (v is null) throw new ArgumentNullException(nameof(v));
            this.x = v.Count > 0 ? v[0] : default;
            this.y = v.Count > 1 ? v[1] : default;
            this.z = v.Count > 2 ? v[2] : default;
        }

        public dvec3(double[] v) : this((IReadOnlyList<double>)v)
        {
        }

        public dvec3(dvec2 v, double z)
        {
            this.x = v.x;
            this.y = v.y;
            this.z = z;
        }

        public double this[int index]
        {
            get => index switch
            {
                0 => x,
                1 => y,
                2 => z,
                _ => throw new ArgumentOutOfRangeException(nameof(index)),
            };
            set
            {
                switch (index)
                {
                    case 0: x = value; break;
                    case 1: y = value; break;
                    case 2: z = value; break;
                    default: throw new ArgumentOutOfRangeException(nameof(index));
                }
            }
        }

        public int Count => 3;

        public double r { get => x; set => x = value; }
        public double g { get => y; set => y = value; }
        public double b { get => z; set => z = value; }

        public dvec2 xy => new dvec2(x, y);
        public dvec2 rg => new dvec2(x, y);
        public dvec2 xz => new dvec2(x, z);
        public dvec2 rb => new dvec2(x, z);
        public dvec2 yx => new dvec2(y, x);
        public dvec2 gr => new dvec2(y, x);
        public dvec2 yz => new dvec2(y, z);
        public dvec2 gb => new dvec2(y, z);
        public dvec2 zx => new dvec2(z, x);
        public dvec2 br => new dvec2(z, x);
        public dvec2 zy => new dvec2(z, y);
        public dvec2 bg => new dvec2(z, y);
        public dvec3 xyz => new dvec3(x, y, z);
        public dvec3 rgb => new dvec3(x, y, z);
        public dvec3 xzy => new dvec3(x, z, y);
        public dvec3 rbg => new dvec3(x, z, y);
        public dvec3 yxz => new dvec3(y, x, z);
        public dvec3 grb => new dvec3(y, x, z);
        public dvec3 yzx => new dvec3(y, z, x);
        public dvec3 gbr => new dvec3(y, z, x);
        public dvec3 zxy => new dvec3(z, x, y);
        public dvec3 brg => new dvec3(z, x, y);
        public dvec3 zyx => new dvec3(z, y, x);
        public dvec3 bgr => new dvec3(z, y, x);

        public static dvec3 Zero => new dvec3(0.0);
        public static dvec3 Zeros => new dvec3(0.0);
        public static dvec3 Ones => new dvec3(1.0);
        public static dvec3 UnitX => new dvec3(1.0, 0.0, 0.0);
        public static dvec3 UnitY => new dvec3(0.0, 1.0, 0.0);
        public static dvec3 UnitZ => new dvec3(0.0, 0.0, 1.0);
        public static dvec3 MinValue => new dvec3(double.MinValue);
        public static dvec3 MaxValue => new dvec3(double.MaxValue);
        public static dvec3 PositiveInfinity => new dvec3(double.PositiveInfinity);
        public static dvec3 NegativeInfinity => new dvec3(double.NegativeInfinity);
        public static dvec3 NaN => new dvec3(double.NaN);

        public double[] Values => new[] { x, y, z };
        public double[] ToArray() => Values;
        public IEnumerator<double> GetEnumerator()
        {
            yield return x;
            yield return y;
            yield return z;
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public double LengthSqr => (double)(x * x + y * y + z * z);
        public double Length => Math.Sqrt(LengthSqr);
        public double Norm => Length;
        public double Norm2 => LengthSqr;
        public double Sum => (double)(x + y + z);
        public double MinElement => Math.Min(Math.Min(x, y), z);
        public double MaxElement => Math.Max(Math.Max(x, y), z);
        /// <summary>The vector scaled to length 1 (NaN components for the zero vector).</summary>
        public dvec3 Normalized => this / Length;
        /// <summary>The vector scaled to length 1, or the zero vector when its length is 0.</summary>
        public dvec3 NormalizedSafe => this == Zero ? Zero : this / Length;

        public static dvec3 operator +(dvec3 l, dvec3 r) => new dvec3((double)(l.x + r.x), (double)(l.y + r.y), (double)(l.z + r.z));
        public static dvec3 operator +(dvec3 l, double r) => new dvec3((double)(l.x + r), (double)(l.y + r), (double)(l.z + r));
        public static dvec3 operator +(double l, dvec3 r) => new dvec3((double)(l + r.x), (double)(l + r.y), (double)(l + r.z));
        public static dvec3 operator -(dvec3 l, dvec3 r) => new dvec3((double)(l.x - r.x), (double)(l.y - r.y), (double)(l.z - r.z));
        public static dvec3 operator -(dvec3 l, double r) => new dvec3((double)(l.x - r), (double)(l.y - r), (double)(l.z - r));
        public static dvec3 operator -(double l, dvec3 r) => new dvec3((double)(l - r.x), (double)(l - r.y), (double)(l - r.z));
        public static dvec3 operator *(dvec3 l, dvec3 r) => new dvec3((double)(l.x * r.x), (double)(l.y * r.y), (double)(l.z * r.z));
        public static dvec3 operator *(dvec3 l, double r) => new dvec3((double)(l.x * r), (double)(l.y * r), (double)(l.z * r));
        public static dvec3 operator *(double l, dvec3 r) => new dvec3((double)(l * r.x), (double)(l * r.y), (double)(l * r.z));
        public static dvec3 operator /(dvec3 l, dvec3 r) => new dvec3((double)(l.x / r.x), (double)(l.y / r.y), (double)(l.z / r.z));
        public static dvec3 operator /(dvec3 l, double r) => new dvec3((double)(l.x / r), (double)(l.y / r), (double)(l.z / r));
        public static dvec3 operator /(double l, dvec3 r) => new dvec3((double)(l / r.x), (double)(l / r.y), (double)(l / r.z));
        public static dvec3 operator -(dvec3 v) => new dvec3((double)-v.x, (double)-v.y, (double)-v.z);
        public static dvec3 operator +(dvec3 v) => v;
        /// <summary>
        /// Double == makes a vector with a NaN component unequal to itself, while Equals and
        /// GlmSharp's ==, which calls Equals, give true.
        /// </summary>
        public static bool operator ==(dvec3 l, dvec3 r) => l.x == r.x && l.y == r.y && l.z == r.z;
        public static bool operator !=(dvec3 l, dvec3 r) => !(l == r);
        public bool Equals(dvec3 other) => x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z);
        public override bool Equals(object? obj) => obj is dvec3 other && Equals(other);
        /// <summary>
        /// The hash is seeded per process as in vec2, so it changes between runs, unlike GlmSharp's
        /// fixed formula.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => ToString(", ");
        public string ToString(string separator) => string.Join(separator, x.ToString(CultureInfo.InvariantCulture), y.ToString(CultureInfo.InvariantCulture), z.ToString(CultureInfo.InvariantCulture));
        public string ToString(string separator, IFormatProvider provider) => string.Join(separator, x.ToString(provider), y.ToString(provider), z.ToString(provider));

        /// <summary>Parses the text that <see cref="ToString()"/> writes ("x, y, ...", invariant culture).</summary>
        public static dvec3 Parse(string s) => Parse(s, ",");
        public static dvec3 Parse(string s, string separator) => Parse(s, separator, CultureInfo.InvariantCulture);
        public static dvec3 Parse(string s, string separator, IFormatProvider provider)
        {
            if (!TryParse(s, separator, provider, out var result)) throw new FormatException($"'{s}' is not a dvec3.");
            return result;
        }
        public static bool TryParse(string s, out dvec3 result) => TryParse(s, ",", CultureInfo.InvariantCulture, out result);
        public static bool TryParse(string s, string separator, out dvec3 result) => TryParse(s, separator, CultureInfo.InvariantCulture, out result);
        public static bool TryParse(string s, string separator, IFormatProvider provider, out dvec3 result)
        {
            result = Zero;
            if (string.IsNullOrWhiteSpace(s)) return false;
            var parts = s.Split(separator);
            if (parts.Length != 3) return false;
            var values = new double[3];
            for (var i = 0; i < 3; i++)
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, provider, out values[i])) return false;
            result = new dvec3(values);
            return true;
        }

        public static double Dot(dvec3 l, dvec3 r) => (double)(l.x * r.x + l.y * r.y + l.z * r.z);
        public static dvec3 Cross(dvec3 l, dvec3 r) => new dvec3(l.y * r.z - l.z * r.y, l.z * r.x - l.x * r.z, l.x * r.y - l.y * r.x);
        public static double Distance(dvec3 l, dvec3 r) => (l - r).Length;
        public static double DistanceSqr(dvec3 l, dvec3 r) => (l - r).LengthSqr;
        public static dvec3 Min(dvec3 l, dvec3 r) => new dvec3(Math.Min(l.x, r.x), Math.Min(l.y, r.y), Math.Min(l.z, r.z));
        public static dvec3 Max(dvec3 l, dvec3 r) => new dvec3(Math.Max(l.x, r.x), Math.Max(l.y, r.y), Math.Max(l.z, r.z));
        public static dvec3 Abs(dvec3 v) => new dvec3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
        public static dvec3 Clamp(dvec3 v, dvec3 min, dvec3 max) => new dvec3(Math.Clamp(v.x, min.x, max.x), Math.Clamp(v.y, min.y, max.y), Math.Clamp(v.z, min.z, max.z));
        public static dvec3 Clamp(dvec3 v, double min, double max) => new dvec3(Math.Clamp(v.x, min, max), Math.Clamp(v.y, min, max), Math.Clamp(v.z, min, max));
        public static dvec3 Mix(dvec3 a, dvec3 b, double t) => a + (b - a) * t;
        public static dvec3 Mix(dvec3 a, dvec3 b, dvec3 t) => a + (b - a) * t;
        public static dvec3 Lerp(dvec3 a, dvec3 b, double t) => Mix(a, b, t);
        public static dvec3 Floor(dvec3 v) => new dvec3(Math.Floor(v.x), Math.Floor(v.y), Math.Floor(v.z));
        public static dvec3 Ceiling(dvec3 v) => new dvec3(Math.Ceiling(v.x), Math.Ceiling(v.y), Math.Ceiling(v.z));
        public static dvec3 Round(dvec3 v) => new dvec3(Math.Round(v.x), Math.Round(v.y), Math.Round(v.z));
        public static dvec3 Sqrt(dvec3 v) => new dvec3(Math.Sqrt(v.x), Math.Sqrt(v.y), Math.Sqrt(v.z));
        public static dvec3 Truncate(dvec3 v) => new dvec3(Math.Truncate(v.x), Math.Truncate(v.y), Math.Truncate(v.z));
        public static dvec3 Normalize(dvec3 v) => v.Normalized;

        public static explicit operator double[](dvec3 v) => v.Values;
        public static explicit operator dvec3(vec2 v) => new dvec3((double)v.x, (double)v.y, 0.0);
        public static implicit operator dvec3(vec3 v) => new dvec3((double)v.x, (double)v.y, (double)v.z);
        public static explicit operator dvec3(vec4 v) => new dvec3((double)v.x, (double)v.y, (double)v.z);
        public static explicit operator dvec3(dvec2 v) => new dvec3((double)v.x, (double)v.y, 0.0);
        public static explicit operator dvec3(dvec4 v) => new dvec3((double)v.x, (double)v.y, (double)v.z);
        public static explicit operator dvec3(ivec2 v) => new dvec3((double)v.x, (double)v.y, 0.0);
        public static implicit operator dvec3(ivec3 v) => new dvec3((double)v.x, (double)v.y, (double)v.z);
        public static explicit operator dvec3(ivec4 v) => new dvec3((double)v.x, (double)v.y, (double)v.z);
    }

    /// <summary>A 4-component vector of double.</summary>
    [Serializable]
    public partial struct dvec4 : IReadOnlyList<double>, IEquatable<dvec4>
    {
        public double x;
        public double y;
        public double z;
        public double w;

        public dvec4(double x, double y, double z, double w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public dvec4(double v)
        {
            this.x = v;
            this.y = v;
            this.z = v;
            this.w = v;
        }

        public dvec4(IReadOnlyList<double> v)
        {
            if (v is null) throw new ArgumentNullException(nameof(v));
            this.x = v.Count > 0 ? v[0] : default;
            this.y = v.Count > 1 ? v[1] : default;
            this.z = v.Count > 2 ? v[2] : default;
            this.w = v.Count > 3 ? v[3] : default;
        }

        public dvec4(double[] v) : this((IReadOnlyList<double>)v)
        {
        }

        public dvec4(dvec2 v, double z, double w)
        {
            this.x = v.x;
            this.y = v.y;
            this.z = z;
            this.w = w;
        }

        public dvec4(dvec3 v, double w)
        {
            this.x = v.x;
            this.y = v.y;
            this.z = v.z;
            this.w = w;
        }

        public double this[int index]
        {
            get => index switch
            {
                0 => x,
                1 => y,
                2 => z,
                3 => w,
                _ => throw new ArgumentOutOfRangeException(nameof(index)),
            };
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

        public double r { get => x; set => x = value; }
        public double g { get => y; set => y = value; }
        public double b { get => z; set => z = value; }
        public double a { get => w; set => w = value; }

        public dvec2 xy => new dvec2(x, y);
        public dvec2 rg => new dvec2(x, y);
        public dvec2 xz => new dvec2(x, z);
        public dvec2 rb => new dvec2(x, z);
        public dvec2 xw => new dvec2(x, w);
        public dvec2 ra => new dvec2(x, w);
        public dvec2 yx => new dvec2(y, x);
        public dvec2 gr => new dvec2(y, x);
        public dvec2 yz => new dvec2(y, z);
        public dvec2 gb => new dvec2(y, z);
        public dvec2 yw => new dvec2(y, w);
        public dvec2 ga => new dvec2(y, w);
        public dvec2 zx => new dvec2(z, x);
        public dvec2 br => new dvec2(z, x);
        public dvec2 zy => new dvec2(z, y);
        public dvec2 bg => new dvec2(z, y);
        public dvec2 zw => new dvec2(z, w);
        public dvec2 ba => new dvec2(z, w);
        public dvec2 wx => new dvec2(w, x);
        public dvec2 ar => new dvec2(w, x);
        public dvec2 wy => new dvec2(w, y);
        public dvec2 ag => new dvec2(w, y);
        public dvec2 wz => new dvec2(w, z);
        public dvec2 ab => new dvec2(w, z);
        public dvec3 xyz => new dvec3(x, y, z);
        public dvec3 rgb => new dvec3(x, y, z);
        public dvec3 xyw => new dvec3(x, y, w);
        public dvec3 rga => new dvec3(x, y, w);
        public dvec3 xzy => new dvec3(x, z, y);
        public dvec3 rbg => new dvec3(x, z, y);
        public dvec3 xzw => new dvec3(x, z, w);
        public dvec3 rba => new dvec3(x, z, w);
        public dvec3 xwy => new dvec3(x, w, y);
        public dvec3 rag => new dvec3(x, w, y);
        public dvec3 xwz => new dvec3(x, w, z);
        public dvec3 rab => new dvec3(x, w, z);
        public dvec3 yxz => new dvec3(y, x, z);
        public dvec3 grb => new dvec3(y, x, z);
        public dvec3 yxw => new dvec3(y, x, w);
        public dvec3 gra => new dvec3(y, x, w);
        public dvec3 yzx => new dvec3(y, z, x);
        public dvec3 gbr => new dvec3(y, z, x);
        public dvec3 yzw => new dvec3(y, z, w);
        public dvec3 gba => new dvec3(y, z, w);
        public dvec3 ywx => new dvec3(y, w, x);
        public dvec3 gar => new dvec3(y, w, x);
        public dvec3 ywz => new dvec3(y, w, z);
        public dvec3 gab => new dvec3(y, w, z);
        public dvec3 zxy => new dvec3(z, x, y);
        public dvec3 brg => new dvec3(z, x, y);
        public dvec3 zxw => new dvec3(z, x, w);
        public dvec3 bra => new dvec3(z, x, w);
        public dvec3 zyx => new dvec3(z, y, x);
        public dvec3 bgr => new dvec3(z, y, x);
        public dvec3 zyw => new dvec3(z, y, w);
        public dvec3 bga => new dvec3(z, y, w);
        public dvec3 zwx => new dvec3(z, w, x);
        public dvec3 bar => new dvec3(z, w, x);
        public dvec3 zwy => new dvec3(z, w, y);
        public dvec3 bag => new dvec3(z, w, y);
        public dvec3 wxy => new dvec3(w, x, y);
        public dvec3 arg => new dvec3(w, x, y);
        public dvec3 wxz => new dvec3(w, x, z);
        public dvec3 arb => new dvec3(w, x, z);
        public dvec3 wyx => new dvec3(w, y, x);
        public dvec3 agr => new dvec3(w, y, x);
        public dvec3 wyz => new dvec3(w, y, z);
        public dvec3 agb => new dvec3(w, y, z);
        public dvec3 wzx => new dvec3(w, z, x);
        public dvec3 abr => new dvec3(w, z, x);
        public dvec3 wzy => new dvec3(w, z, y);
        public dvec3 abg => new dvec3(w, z, y);
        public dvec4 xyzw => new dvec4(x, y, z, w);
        public dvec4 rgba => new dvec4(x, y, z, w);
        public dvec4 xywz => new dvec4(x, y, w, z);
        public dvec4 rgab => new dvec4(x, y, w, z);
        public dvec4 xzyw => new dvec4(x, z, y, w);
        public dvec4 rbga => new dvec4(x, z, y, w);
        public dvec4 xzwy => new dvec4(x, z, w, y);
        public dvec4 rbag => new dvec4(x, z, w, y);
        public dvec4 xwyz => new dvec4(x, w, y, z);
        public dvec4 ragb => new dvec4(x, w, y, z);
        public dvec4 xwzy => new dvec4(x, w, z, y);
        public dvec4 rabg => new dvec4(x, w, z, y);
        public dvec4 yxzw => new dvec4(y, x, z, w);
        public dvec4 grba => new dvec4(y, x, z, w);
        public dvec4 yxwz => new dvec4(y, x, w, z);
        public dvec4 grab => new dvec4(y, x, w, z);
        public dvec4 yzxw => new dvec4(y, z, x, w);
        public dvec4 gbra => new dvec4(y, z, x, w);
        public dvec4 yzwx => new dvec4(y, z, w, x);
        public dvec4 gbar => new dvec4(y, z, w, x);
        public dvec4 ywxz => new dvec4(y, w, x, z);
        public dvec4 garb => new dvec4(y, w, x, z);
        public dvec4 ywzx => new dvec4(y, w, z, x);
        public dvec4 gabr => new dvec4(y, w, z, x);
        public dvec4 zxyw => new dvec4(z, x, y, w);
        public dvec4 brga => new dvec4(z, x, y, w);
        public dvec4 zxwy => new dvec4(z, x, w, y);
        public dvec4 brag => new dvec4(z, x, w, y);
        public dvec4 zyxw => new dvec4(z, y, x, w);
        public dvec4 bgra => new dvec4(z, y, x, w);
        public dvec4 zywx => new dvec4(z, y, w, x);
        public dvec4 bgar => new dvec4(z, y, w, x);
        public dvec4 zwxy => new dvec4(z, w, x, y);
        public dvec4 barg => new dvec4(z, w, x, y);
        public dvec4 zwyx => new dvec4(z, w, y, x);
        public dvec4 bagr => new dvec4(z, w, y, x);
        public dvec4 wxyz => new dvec4(w, x, y, z);
        public dvec4 argb => new dvec4(w, x, y, z);
        public dvec4 wxzy => new dvec4(w, x, z, y);
        public dvec4 arbg => new dvec4(w, x, z, y);
        public dvec4 wyxz => new dvec4(w, y, x, z);
        public dvec4 agrb => new dvec4(w, y, x, z);
        public dvec4 wyzx => new dvec4(w, y, z, x);
        public dvec4 agbr => new dvec4(w, y, z, x);
        public dvec4 wzxy => new dvec4(w, z, x, y);
        public dvec4 abrg => new dvec4(w, z, x, y);
        public dvec4 wzyx => new dvec4(w, z, y, x);
        public dvec4 abgr => new dvec4(w, z, y, x);

        public static dvec4 Zero => new dvec4(0.0);
        public static dvec4 Zeros => new dvec4(0.0);
        public static dvec4 Ones => new dvec4(1.0);
        public static dvec4 UnitX => new dvec4(1.0, 0.0, 0.0, 0.0);
        public static dvec4 UnitY => new dvec4(0.0, 1.0, 0.0, 0.0);
        public static dvec4 UnitZ => new dvec4(0.0, 0.0, 1.0, 0.0);
        public static dvec4 UnitW => new dvec4(0.0, 0.0, 0.0, 1.0);
        public static dvec4 MinValue => new dvec4(double.MinValue);
        public static dvec4 MaxValue => new dvec4(double.MaxValue);
        public static dvec4 PositiveInfinity => new dvec4(double.PositiveInfinity);
        public static dvec4 NegativeInfinity => new dvec4(double.NegativeInfinity);
        public static dvec4 NaN => new dvec4(double.NaN);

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

        public double LengthSqr => (double)(x * x + y * y + z * z + w * w);
        public double Length => Math.Sqrt(LengthSqr);
        public double Norm => Length;
        public double Norm2 => LengthSqr;
        public double Sum => (double)(x + y + z + w);
        public double MinElement => Math.Min(Math.Min(Math.Min(x, y), z), w);
        public double MaxElement => Math.Max(Math.Max(Math.Max(x, y), z), w);
        /// <summary>The vector scaled to length 1 (NaN components for the zero vector).</summary>
        public dvec4 Normalized => this / Length;
        /// <summary>The vector scaled to length 1, or the zero vector when its length is 0.</summary>
        public dvec4 NormalizedSafe => this == Zero ? Zero : this / Length;

        public static dvec4 operator +(dvec4 l, dvec4 r) => new dvec4((double)(l.x + r.x), (double)(l.y + r.y), (double)(l.z + r.z), (double)(l.w + r.w));
        public static dvec4 operator +(dvec4 l, double r) => new dvec4((double)(l.x + r), (double)(l.y + r), (double)(l.z + r), (double)(l.w + r));
        public static dvec4 operator +(double l, dvec4 r) => new dvec4((double)(l + r.x), (double)(l + r.y), (double)(l + r.z), (double)(l + r.w));
        public static dvec4 operator -(dvec4 l, dvec4 r) => new dvec4((double)(l.x - r.x), (double)(l.y - r.y), (double)(l.z - r.z), (double)(l.w - r.w));
        public static dvec4 operator -(dvec4 l, double r) => new dvec4((double)(l.x - r), (double)(l.y - r), (double)(l.z - r), (double)(l.w - r));
        public static dvec4 operator -(double l, dvec4 r) => new dvec4((double)(l - r.x), (double)(l - r.y), (double)(l - r.z), (double)(l - r.w));
        public static dvec4 operator *(dvec4 l, dvec4 r) => new dvec4((double)(l.x * r.x), (double)(l.y * r.y), (double)(l.z * r.z), (double)(l.w * r.w));
        public static dvec4 operator *(dvec4 l, double r) => new dvec4((double)(l.x * r), (double)(l.y * r), (double)(l.z * r), (double)(l.w * r));
        public static dvec4 operator *(double l, dvec4 r) => new dvec4((double)(l * r.x), (double)(l * r.y), (double)(l * r.z), (double)(l * r.w));
        public static dvec4 operator /(dvec4 l, dvec4 r) => new dvec4((double)(l.x / r.x), (double)(l.y / r.y), (double)(l.z / r.z), (double)(l.w / r.w));
        public static dvec4 operator /(dvec4 l, double r) => new dvec4((double)(l.x / r), (double)(l.y / r), (double)(l.z / r), (double)(l.w / r));
        public static dvec4 operator /(double l, dvec4 r) => new dvec4((double)(l / r.x), (double)(l / r.y), (double)(l / r.z), (double)(l / r.w));
        public static dvec4 operator -(dvec4 v) => new dvec4((double)-v.x, (double)-v.y, (double)-v.z, (double)-v.w);
        public static dvec4 operator +(dvec4 v) => v;
        /// <summary>
        /// Double == makes a vector with a NaN component unequal to itself, while Equals and
        /// GlmSharp's ==, which calls Equals, give true.
        /// </summary>
        public static bool operator ==(dvec4 l, dvec4 r) => l.x == r.x && l.y == r.y && l.z == r.z && l.w == r.w;
        public static bool operator !=(dvec4 l, dvec4 r) => !(l == r);
        public bool Equals(dvec4 other) => x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z) && w.Equals(other.w);
        public override bool Equals(object? obj) => obj is dvec4 other && Equals(other);
        /// <summary>
        /// The hash is seeded per process as in vec2, so it changes between runs, unlike GlmSharp's
        /// fixed formula.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
        public override string ToString() => ToString(", ");
        public string ToString(string separator) => string.Join(separator, x.ToString(CultureInfo.InvariantCulture), y.ToString(CultureInfo.InvariantCulture), z.ToString(CultureInfo.InvariantCulture), w.ToString(CultureInfo.InvariantCulture));
        public string ToString(string separator, IFormatProvider provider) => string.Join(separator, x.ToString(provider), y.ToString(provider), z.ToString(provider), w.ToString(provider));

        /// <summary>Parses the text that <see cref="ToString()"/> writes ("x, y, ...", invariant culture).</summary>
        public static dvec4 Parse(string s) => Parse(s, ",");
        public static dvec4 Parse(string s, string separator) => Parse(s, separator, CultureInfo.InvariantCulture);
        public static dvec4 Parse(string s, string separator, IFormatProvider provider)
        {
            if (!TryParse(s, separator, provider, out var result)) throw new FormatException($"'{s}' is not a dvec4.");
            return result;
        }
        public static bool TryParse(string s, out dvec4 result) => TryParse(s, ",", CultureInfo.InvariantCulture, out result);
        public static bool TryParse(string s, string separator, out dvec4 result) => TryParse(s, separator, CultureInfo.InvariantCulture, out result);
        public static bool TryParse(string s, string separator, IFormatProvider provider, out dvec4 result)
        {
            result = Zero;
            if (string.IsNullOrWhiteSpace(s)) return false;
            var parts = s.Split(separator);
            if (parts.Length != 4) return false;
            var values = new double[4];
            for (var i = 0; i < 4; i++)
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, provider, out values[i])) return false;
            result = new dvec4(values);
            return true;
        }

        public static double Dot(dvec4 l, dvec4 r) => (double)(l.x * r.x + l.y * r.y + l.z * r.z + l.w * r.w);
        public static double Distance(dvec4 l, dvec4 r) => (l - r).Length;
        public static double DistanceSqr(dvec4 l, dvec4 r) => (l - r).LengthSqr;
        public static dvec4 Min(dvec4 l, dvec4 r) => new dvec4(Math.Min(l.x, r.x), Math.Min(l.y, r.y), Math.Min(l.z, r.z), Math.Min(l.w, r.w));
        public static dvec4 Max(dvec4 l, dvec4 r) => new dvec4(Math.Max(l.x, r.x), Math.Max(l.y, r.y), Math.Max(l.z, r.z), Math.Max(l.w, r.w));
        public static dvec4 Abs(dvec4 v) => new dvec4(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z), Math.Abs(v.w));
        public static dvec4 Clamp(dvec4 v, dvec4 min, dvec4 max) => new dvec4(Math.Clamp(v.x, min.x, max.x), Math.Clamp(v.y, min.y, max.y), Math.Clamp(v.z, min.z, max.z), Math.Clamp(v.w, min.w, max.w));
        public static dvec4 Clamp(dvec4 v, double min, double max) => new dvec4(Math.Clamp(v.x, min, max), Math.Clamp(v.y, min, max), Math.Clamp(v.z, min, max), Math.Clamp(v.w, min, max));
        public static dvec4 Mix(dvec4 a, dvec4 b, double t) => a + (b - a) * t;
        public static dvec4 Mix(dvec4 a, dvec4 b, dvec4 t) => a + (b - a) * t;
        public static dvec4 Lerp(dvec4 a, dvec4 b, double t) => Mix(a, b, t);
        public static dvec4 Floor(dvec4 v) => new dvec4(Math.Floor(v.x), Math.Floor(v.y), Math.Floor(v.z), Math.Floor(v.w));
        public static dvec4 Ceiling(dvec4 v) => new dvec4(Math.Ceiling(v.x), Math.Ceiling(v.y), Math.Ceiling(v.z), Math.Ceiling(v.w));
        public static dvec4 Round(dvec4 v) => new dvec4(Math.Round(v.x), Math.Round(v.y), Math.Round(v.z), Math.Round(v.w));
        public static dvec4 Sqrt(dvec4 v) => new dvec4(Math.Sqrt(v.x), Math.Sqrt(v.y), Math.Sqrt(v.z), Math.Sqrt(v.w));
        public static dvec4 Truncate(dvec4 v) => new dvec4(Math.Truncate(v.x), Math.Truncate(v.y), Math.Truncate(v.z), Math.Truncate(v.w));
        public static dvec4 Normalize(dvec4 v) => v.Normalized;

        public static explicit operator double[](dvec4 v) => v.Values;
        public static explicit operator dvec4(vec2 v) => new dvec4((double)v.x, (double)v.y, 0.0, 0.0);
        public static explicit operator dvec4(vec3 v) => new dvec4((double)v.x, (double)v.y, (double)v.z, 0.0);
        public static implicit operator dvec4(vec4 v) => new dvec4((double)v.x, (double)v.y, (double)v.z, (double)v.w);
        public static explicit operator dvec4(dvec2 v) => new dvec4((double)v.x, (double)v.y, 0.0, 0.0);
        public static explicit operator dvec4(dvec3 v) => new dvec4((double)v.x, (double)v.y, (double)v.z, 0.0);
        public static explicit operator dvec4(ivec2 v) => new dvec4((double)v.x, (double)v.y, 0.0, 0.0);
        public static explicit operator dvec4(ivec3 v) => new dvec4((double)v.x, (double)v.y, (double)v.z, 0.0);
        public static implicit operator dvec4(ivec4 v) => new dvec4((double)v.x, (double)v.y, (double)v.z, (double)v.w);
    }

    /// <summary>A 2-component vector of int.</summary>
    [Serializable]
    public partial struct ivec2 : IReadOnlyList<int>, IEquatable<ivec2>
    {
        public int x;
        public int y;

        public ivec2(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        public ivec2(int v)
        {
            this.x = v;
            this.y = v;
        }

        public ivec2(IReadOnlyList<int> v)
        {
            if (v is null) throw new ArgumentNullException(nameof(v));
            this.x = v.Count > 0 ? v[0] : default;
            this.y = v.Count > 1 ? v[1] : default;
        }

        public ivec2(int[] v) : this((IReadOnlyList<int>)v)
        {
        }

        public int this[int index]
        {
            get => index switch
            {
                0 => x,
                1 => y,
                _ => throw new ArgumentOutOfRangeException(nameof(index)),
            };
            set
            {
                switch (index)
                {
                    case 0: x = value; break;
                    case 1: y = value; break;
                    default: throw new ArgumentOutOfRangeException(nameof(index));
                }
            }
        }

        public int Count => 2;

        public int r { get => x; set => x = value; }
        public int g { get => y; set => y = value; }

        public ivec2 xy => new ivec2(x, y);
        public ivec2 rg => new ivec2(x, y);
        public ivec2 yx => new ivec2(y, x);
        public ivec2 gr => new ivec2(y, x);

        public static ivec2 Zero => new ivec2(0);
        public static ivec2 Zeros => new ivec2(0);
        public static ivec2 Ones => new ivec2(1);
        public static ivec2 UnitX => new ivec2(1, 0);
        public static ivec2 UnitY => new ivec2(0, 1);
        public static ivec2 MinValue => new ivec2(int.MinValue);
        public static ivec2 MaxValue => new ivec2(int.MaxValue);

        public int[] Values => new[] { x, y };
        public int[] ToArray() => Values;
        public IEnumerator<int> GetEnumerator()
        {
            yield return x;
            yield return y;
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public float LengthSqr => (float)(x * x + y * y);
        public float Length => MathF.Sqrt(LengthSqr);
        public float Norm => Length;
        public float Norm2 => LengthSqr;
        public int Sum => (int)(x + y);
        public int MinElement => Math.Min(x, y);
        public int MaxElement => Math.Max(x, y);

        public static ivec2 operator +(ivec2 l, ivec2 r) => new ivec2((int)(l.x + r.x), (int)(l.y + r.y));
        public static ivec2 operator +(ivec2 l, int r) => new ivec2((int)(l.x + r), (int)(l.y + r));
        public static ivec2 operator +(int l, ivec2 r) => new ivec2((int)(l + r.x), (int)(l + r.y));
        public static ivec2 operator -(ivec2 l, ivec2 r) => new ivec2((int)(l.x - r.x), (int)(l.y - r.y));
        public static ivec2 operator -(ivec2 l, int r) => new ivec2((int)(l.x - r), (int)(l.y - r));
        public static ivec2 operator -(int l, ivec2 r) => new ivec2((int)(l - r.x), (int)(l - r.y));
        public static ivec2 operator *(ivec2 l, ivec2 r) => new ivec2((int)(l.x * r.x), (int)(l.y * r.y));
        public static ivec2 operator *(ivec2 l, int r) => new ivec2((int)(l.x * r), (int)(l.y * r));
        public static ivec2 operator *(int l, ivec2 r) => new ivec2((int)(l * r.x), (int)(l * r.y));
        public static ivec2 operator /(ivec2 l, ivec2 r) => new ivec2((int)(l.x / r.x), (int)(l.y / r.y));
        public static ivec2 operator /(ivec2 l, int r) => new ivec2((int)(l.x / r), (int)(l.y / r));
        public static ivec2 operator /(int l, ivec2 r) => new ivec2((int)(l / r.x), (int)(l / r.y));
        public static ivec2 operator -(ivec2 v) => new ivec2((int)-v.x, (int)-v.y);
        public static ivec2 operator +(ivec2 v) => v;
        public static bool operator ==(ivec2 l, ivec2 r) => l.x == r.x && l.y == r.y;
        public static bool operator !=(ivec2 l, ivec2 r) => !(l == r);
        public bool Equals(ivec2 other) => x.Equals(other.x) && y.Equals(other.y);
        public override bool Equals(object? obj) => obj is ivec2 other && Equals(other);
        /// <summary>
        /// The hash is seeded per process as in vec2, so it changes between runs, unlike GlmSharp's
        /// fixed formula.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => ToString(", ");
        public string ToString(string separator) => string.Join(separator, x.ToString(CultureInfo.InvariantCulture), y.ToString(CultureInfo.InvariantCulture));
        public string ToString(string separator, IFormatProvider provider) => string.Join(separator, x.ToString(provider), y.ToString(provider));

        /// <summary>Parses the text that <see cref="ToString()"/> writes ("x, y, ...", invariant culture).</summary>
        public static ivec2 Parse(string s) => Parse(s, ",");
        public static ivec2 Parse(string s, string separator) => Parse(s, separator, CultureInfo.InvariantCulture);
        public static ivec2 Parse(string s, string separator, IFormatProvider provider)
        {
            if (!TryParse(s, separator, provider, out var result)) throw new FormatException($"'{s}' is not a ivec2.");
            return result;
        }
        public static bool TryParse(string s, out ivec2 result) => TryParse(s, ",", CultureInfo.InvariantCulture, out result);
        public static bool TryParse(string s, string separator, out ivec2 result) => TryParse(s, separator, CultureInfo.InvariantCulture, out result);
        public static bool TryParse(string s, string separator, IFormatProvider provider, out ivec2 result)
        {
            result = Zero;
            if (string.IsNullOrWhiteSpace(s)) return false;
            var parts = s.Split(separator);
            if (parts.Length != 2) return false;
            var values = new int[2];
            for (var i = 0; i < 2; i++)
                if (!int.TryParse(parts[i].Trim(), NumberStyles.Float, provider, out values[i])) return false;
            result = new ivec2(values);
            return true;
        }

        public static int Dot(ivec2 l, ivec2 r) => (int)(l.x * r.x + l.y * r.y);
        public static float Distance(ivec2 l, ivec2 r) => (l - r).Length;
        public static float DistanceSqr(ivec2 l, ivec2 r) => (l - r).LengthSqr;
        public static ivec2 Min(ivec2 l, ivec2 r) => new ivec2(Math.Min(l.x, r.x), Math.Min(l.y, r.y));
        public static ivec2 Max(ivec2 l, ivec2 r) => new ivec2(Math.Max(l.x, r.x), Math.Max(l.y, r.y));
        public static ivec2 Abs(ivec2 v) => new ivec2(Math.Abs(v.x), Math.Abs(v.y));
        public static ivec2 Clamp(ivec2 v, ivec2 min, ivec2 max) => new ivec2(Math.Clamp(v.x, min.x, max.x), Math.Clamp(v.y, min.y, max.y));
        public static ivec2 Clamp(ivec2 v, int min, int max) => new ivec2(Math.Clamp(v.x, min, max), Math.Clamp(v.y, min, max));

        public static explicit operator int[](ivec2 v) => v.Values;
        public static explicit operator ivec2(vec2 v) => new ivec2((int)v.x, (int)v.y);
        public static explicit operator ivec2(vec3 v) => new ivec2((int)v.x, (int)v.y);
        public static explicit operator ivec2(vec4 v) => new ivec2((int)v.x, (int)v.y);
        public static explicit operator ivec2(dvec2 v) => new ivec2((int)v.x, (int)v.y);
        public static explicit operator ivec2(dvec3 v) => new ivec2((int)v.x, (int)v.y);
        public static explicit operator ivec2(dvec4 v) => new ivec2((int)v.x, (int)v.y);
        public static explicit operator ivec2(ivec3 v) => new ivec2((int)v.x, (int)v.y);
        public static explicit operator ivec2(ivec4 v) => new ivec2((int)v.x, (int)v.y);
    }

    /// <summary>A 3-component vector of int.</summary>
    [Serializable]
    public partial struct ivec3 : IReadOnlyList<int>, IEquatable<ivec3>
    {
        public int x;
        public int y;
        public int z;

        public ivec3(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public ivec3(int v)
        {
            this.x = v;
            this.y = v;
            this.z = v;
        }

        public ivec3(IReadOnlyList<int> v)
        {
            if (v is null) throw new ArgumentNullException(nameof(v));
            this.x = v.Count > 0 ? v[0] : default;
            this.y = v.Count > 1 ? v[1] : default;
            this.z = v.Count > 2 ? v[2] : default;
        }

        public ivec3(int[] v) : this((IReadOnlyList<int>)v)
        {
        }

        public ivec3(ivec2 v, int z)
        {
            this.x = v.x;
            this.y = v.y;
            this.z = z;
        }

        public int this[int index]
        {
            get => index switch
            {
                0 => x,
                1 => y,
                2 => z,
                _ => throw new ArgumentOutOfRangeException(nameof(index)),
            };
            set
            {
                switch (index)
                {
                    case 0: x = value; break;
                    case 1: y = value; break;
                    case 2: z = value; break;
                    default: throw new ArgumentOutOfRangeException(nameof(index));
                }
            }
        }

        public int Count => 3;

        public int r { get => x; set => x = value; }
        public int g { get => y; set => y = value; }
        public int b { get => z; set => z = value; }

        public ivec2 xy => new ivec2(x, y);
        public ivec2 rg => new ivec2(x, y);
        public ivec2 xz => new ivec2(x, z);
        public ivec2 rb => new ivec2(x, z);
        public ivec2 yx => new ivec2(y, x);
        public ivec2 gr => new ivec2(y, x);
        public ivec2 yz => new ivec2(y, z);
        public ivec2 gb => new ivec2(y, z);
        public ivec2 zx => new ivec2(z, x);
        public ivec2 br => new ivec2(z, x);
        public ivec2 zy => new ivec2(z, y);
        public ivec2 bg => new ivec2(z, y);
        public ivec3 xyz => new ivec3(x, y, z);
        public ivec3 rgb => new ivec3(x, y, z);
        public ivec3 xzy => new ivec3(x, z, y);
        public ivec3 rbg => new ivec3(x, z, y);
        public ivec3 yxz => new ivec3(y, x, z);
        public ivec3 grb => new ivec3(y, x, z);
        public ivec3 yzx => new ivec3(y, z, x);
        public ivec3 gbr => new ivec3(y, z, x);
        public ivec3 zxy => new ivec3(z, x, y);
        public ivec3 brg => new ivec3(z, x, y);
        public ivec3 zyx => new ivec3(z, y, x);
        public ivec3 bgr => new ivec3(z, y, x);

        public static ivec3 Zero => new ivec3(0);
        public static ivec3 Zeros => new ivec3(0);
        public static ivec3 Ones => new ivec3(1);
        public static ivec3 UnitX => new ivec3(1, 0, 0);
        public static ivec3 UnitY => new ivec3(0, 1, 0);
        public static ivec3 UnitZ => new ivec3(0, 0, 1);
        public static ivec3 MinValue => new ivec3(int.MinValue);
        public static ivec3 MaxValue => new ivec3(int.MaxValue);

        public int[] Values => new[] { x, y, z };
        public int[] ToArray() => Values;
        public IEnumerator<int> GetEnumerator()
        {
            yield return x;
            yield return y;
            yield return z;
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public float LengthSqr => (float)(x * x + y * y + z * z);
        public float Length => MathF.Sqrt(LengthSqr);
        public float Norm => Length;
        public float Norm2 => LengthSqr;
        public int Sum => (int)(x + y + z);
        public int MinElement => Math.Min(Math.Min(x, y), z);
        public int MaxElement => Math.Max(Math.Max(x, y), z);

        public static ivec3 operator +(ivec3 l, ivec3 r) => new ivec3((int)(l.x + r.x), (int)(l.y + r.y), (int)(l.z + r.z));
        public static ivec3 operator +(ivec3 l, int r) => new ivec3((int)(l.x + r), (int)(l.y + r), (int)(l.z + r));
        public static ivec3 operator +(int l, ivec3 r) => new ivec3((int)(l + r.x), (int)(l + r.y), (int)(l + r.z));
        public static ivec3 operator -(ivec3 l, ivec3 r) => new ivec3((int)(l.x - r.x), (int)(l.y - r.y), (int)(l.z - r.z));
        public static ivec3 operator -(ivec3 l, int r) => new ivec3((int)(l.x - r), (int)(l.y - r), (int)(l.z - r));
        public static ivec3 operator -(int l, ivec3 r) => new ivec3((int)(l - r.x), (int)(l - r.y), (int)(l - r.z));
        public static ivec3 operator *(ivec3 l, ivec3 r) => new ivec3((int)(l.x * r.x), (int)(l.y * r.y), (int)(l.z * r.z));
        public static ivec3 operator *(ivec3 l, int r) => new ivec3((int)(l.x * r), (int)(l.y * r), (int)(l.z * r));
        public static ivec3 operator *(int l, ivec3 r) => new ivec3((int)(l * r.x), (int)(l * r.y), (int)(l * r.z));
        public static ivec3 operator /(ivec3 l, ivec3 r) => new ivec3((int)(l.x / r.x), (int)(l.y / r.y), (int)(l.z / r.z));
        public static ivec3 operator /(ivec3 l, int r) => new ivec3((int)(l.x / r), (int)(l.y / r), (int)(l.z / r));
        public static ivec3 operator /(int l, ivec3 r) => new ivec3((int)(l / r.x), (int)(l / r.y), (int)(l / r.z));
        public static ivec3 operator -(ivec3 v) => new ivec3((int)-v.x, (int)-v.y, (int)-v.z);
        public static ivec3 operator +(ivec3 v) => v;
        public static bool operator ==(ivec3 l, ivec3 r) => l.x == r.x && l.y == r.y && l.z == r.z;
        public static bool operator !=(ivec3 l, ivec3 r) => !(l == r);
        public bool Equals(ivec3 other) => x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z);
        public override bool Equals(object? obj) => obj is ivec3 other && Equals(other);
        /// <summary>
        /// The hash is seeded per process as in vec2, so it changes between runs, unlike GlmSharp's
        /// fixed formula.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => ToString(", ");
        public string ToString(string separator) => string.Join(separator, x.ToString(CultureInfo.InvariantCulture), y.ToString(CultureInfo.InvariantCulture), z.ToString(CultureInfo.InvariantCulture));
        public string ToString(string separator, IFormatProvider provider) => string.Join(separator, x.ToString(provider), y.ToString(provider), z.ToString(provider));

        /// <summary>Parses the text that <see cref="ToString()"/> writes ("x, y, ...", invariant culture).</summary>
        public static ivec3 Parse(string s) => Parse(s, ",");
        public static ivec3 Parse(string s, string separator) => Parse(s, separator, CultureInfo.InvariantCulture);
        public static ivec3 Parse(string s, string separator, IFormatProvider provider)
        {
            if (!TryParse(s, separator, provider, out var result)) throw new FormatException($"'{s}' is not a ivec3.");
            return result;
        }
        public static bool TryParse(string s, out ivec3 result) => TryParse(s, ",", CultureInfo.InvariantCulture, out result);
        public static bool TryParse(string s, string separator, out ivec3 result) => TryParse(s, separator, CultureInfo.InvariantCulture, out result);
        public static bool TryParse(string s, string separator, IFormatProvider provider, out ivec3 result)
        {
            result = Zero;
            if (string.IsNullOrWhiteSpace(s)) return false;
            var parts = s.Split(separator);
            if (parts.Length != 3) return false;
            var values = new int[3];
            for (var i = 0; i < 3; i++)
                if (!int.TryParse(parts[i].Trim(), NumberStyles.Float, provider, out values[i])) return false;
            result = new ivec3(values);
            return true;
        }

        public static int Dot(ivec3 l, ivec3 r) => (int)(l.x * r.x + l.y * r.y + l.z * r.z);
        public static ivec3 Cross(ivec3 l, ivec3 r) => new ivec3(l.y * r.z - l.z * r.y, l.z * r.x - l.x * r.z, l.x * r.y - l.y * r.x);
        public static float Distance(ivec3 l, ivec3 r) => (l - r).Length;
        public static float DistanceSqr(ivec3 l, ivec3 r) => (l - r).LengthSqr;
        public static ivec3 Min(ivec3 l, ivec3 r) => new ivec3(Math.Min(l.x, r.x), Math.Min(l.y, r.y), Math.Min(l.z, r.z));
        public static ivec3 Max(ivec3 l, ivec3 r) => new ivec3(Math.Max(l.x, r.x), Math.Max(l.y, r.y), Math.Max(l.z, r.z));
        public static ivec3 Abs(ivec3 v) => new ivec3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
        public static ivec3 Clamp(ivec3 v, ivec3 min, ivec3 max) => new ivec3(Math.Clamp(v.x, min.x, max.x), Math.Clamp(v.y, min.y, max.y), Math.Clamp(v.z, min.z, max.z));
        public static ivec3 Clamp(ivec3 v, int min, int max) => new ivec3(Math.Clamp(v.x, min, max), Math.Clamp(v.y, min, max), Math.Clamp(v.z, min, max));

        public static explicit operator int[](ivec3 v) => v.Values;
        public static explicit operator ivec3(vec2 v) => new ivec3((int)v.x, (int)v.y, 0);
        public static explicit operator ivec3(vec3 v) => new ivec3((int)v.x, (int)v.y, (int)v.z);
        public static explicit operator ivec3(vec4 v) => new ivec3((int)v.x, (int)v.y, (int)v.z);
        public static explicit operator ivec3(dvec2 v) => new ivec3((int)v.x, (int)v.y, 0);
        public static explicit operator ivec3(dvec3 v) => new ivec3((int)v.x, (int)v.y, (int)v.z);
        public static explicit operator ivec3(dvec4 v) => new ivec3((int)v.x, (int)v.y, (int)v.z);
        public static explicit operator ivec3(ivec2 v) => new ivec3((int)v.x, (int)v.y, 0);
        public static explicit operator ivec3(ivec4 v) => new ivec3((int)v.x, (int)v.y, (int)v.z);
    }

    /// <summary>A 4-component vector of int.</summary>
    [Serializable]
    public partial struct ivec4 : IReadOnlyList<int>, IEquatable<ivec4>
    {
        public int x;
        public int y;
        public int z;
        public int w;

        public ivec4(int x, int y, int z, int w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public ivec4(int v)
        {
            this.x = v;
            this.y = v;
            this.z = v;
            this.w = v;
        }

        public ivec4(IReadOnlyList<int> v)
        {
            if (v is null) throw new ArgumentNullException(nameof(v));
            this.x = v.Count > 0 ? v[0] : default;
            this.y = v.Count > 1 ? v[1] : default;
            this.z = v.Count > 2 ? v[2] : default;
            this.w = v.Count > 3 ? v[3] : default;
        }

        public ivec4(int[] v) : this((IReadOnlyList<int>)v)
        {
        }

        public ivec4(ivec2 v, int z, int w)
        {
            this.x = v.x;
            this.y = v.y;
            this.z = z;
            this.w = w;
        }

        public ivec4(ivec3 v, int w)
        {
            this.x = v.x;
            this.y = v.y;
            this.z = v.z;
            this.w = w;
        }

        public int this[int index]
        {
            get => index switch
            {
                0 => x,
                1 => y,
                2 => z,
                3 => w,
                _ => throw new ArgumentOutOfRangeException(nameof(index)),
            };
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

        public int r { get => x; set => x = value; }
        public int g { get => y; set => y = value; }
        public int b { get => z; set => z = value; }
        public int a { get => w; set => w = value; }

        public ivec2 xy => new ivec2(x, y);
        public ivec2 rg => new ivec2(x, y);
        public ivec2 xz => new ivec2(x, z);
        public ivec2 rb => new ivec2(x, z);
        public ivec2 xw => new ivec2(x, w);
        public ivec2 ra => new ivec2(x, w);
        public ivec2 yx => new ivec2(y, x);
        public ivec2 gr => new ivec2(y, x);
        public ivec2 yz => new ivec2(y, z);
        public ivec2 gb => new ivec2(y, z);
        public ivec2 yw => new ivec2(y, w);
        public ivec2 ga => new ivec2(y, w);
        public ivec2 zx => new ivec2(z, x);
        public ivec2 br => new ivec2(z, x);
        public ivec2 zy => new ivec2(z, y);
        public ivec2 bg => new ivec2(z, y);
        public ivec2 zw => new ivec2(z, w);
        public ivec2 ba => new ivec2(z, w);
        public ivec2 wx => new ivec2(w, x);
        public ivec2 ar => new ivec2(w, x);
        public ivec2 wy => new ivec2(w, y);
        public ivec2 ag => new ivec2(w, y);
        public ivec2 wz => new ivec2(w, z);
        public ivec2 ab => new ivec2(w, z);
        public ivec3 xyz => new ivec3(x, y, z);
        public ivec3 rgb => new ivec3(x, y, z);
        public ivec3 xyw => new ivec3(x, y, w);
        public ivec3 rga => new ivec3(x, y, w);
        public ivec3 xzy => new ivec3(x, z, y);
        public ivec3 rbg => new ivec3(x, z, y);
        public ivec3 xzw => new ivec3(x, z, w);
        public ivec3 rba => new ivec3(x, z, w);
        public ivec3 xwy => new ivec3(x, w, y);
        public ivec3 rag => new ivec3(x, w, y);
        public ivec3 xwz => new ivec3(x, w, z);
        public ivec3 rab => new ivec3(x, w, z);
        public ivec3 yxz => new ivec3(y, x, z);
        public ivec3 grb => new ivec3(y, x, z);
        public ivec3 yxw => new ivec3(y, x, w);
        public ivec3 gra => new ivec3(y, x, w);
        public ivec3 yzx => new ivec3(y, z, x);
        public ivec3 gbr => new ivec3(y, z, x);
        public ivec3 yzw => new ivec3(y, z, w);
        public ivec3 gba => new ivec3(y, z, w);
        public ivec3 ywx => new ivec3(y, w, x);
        public ivec3 gar => new ivec3(y, w, x);
        public ivec3 ywz => new ivec3(y, w, z);
        public ivec3 gab => new ivec3(y, w, z);
        public ivec3 zxy => new ivec3(z, x, y);
        public ivec3 brg => new ivec3(z, x, y);
        public ivec3 zxw => new ivec3(z, x, w);
        public ivec3 bra => new ivec3(z, x, w);
        public ivec3 zyx => new ivec3(z, y, x);
        public ivec3 bgr => new ivec3(z, y, x);
        public ivec3 zyw => new ivec3(z, y, w);
        public ivec3 bga => new ivec3(z, y, w);
        public ivec3 zwx => new ivec3(z, w, x);
        public ivec3 bar => new ivec3(z, w, x);
        public ivec3 zwy => new ivec3(z, w, y);
        public ivec3 bag => new ivec3(z, w, y);
        public ivec3 wxy => new ivec3(w, x, y);
        public ivec3 arg => new ivec3(w, x, y);
        public ivec3 wxz => new ivec3(w, x, z);
        public ivec3 arb => new ivec3(w, x, z);
        public ivec3 wyx => new ivec3(w, y, x);
        public ivec3 agr => new ivec3(w, y, x);
        public ivec3 wyz => new ivec3(w, y, z);
        public ivec3 agb => new ivec3(w, y, z);
        public ivec3 wzx => new ivec3(w, z, x);
        public ivec3 abr => new ivec3(w, z, x);
        public ivec3 wzy => new ivec3(w, z, y);
        public ivec3 abg => new ivec3(w, z, y);
        public ivec4 xyzw => new ivec4(x, y, z, w);
        public ivec4 rgba => new ivec4(x, y, z, w);
        public ivec4 xywz => new ivec4(x, y, w, z);
        public ivec4 rgab => new ivec4(x, y, w, z);
        public ivec4 xzyw => new ivec4(x, z, y, w);
        public ivec4 rbga => new ivec4(x, z, y, w);
        public ivec4 xzwy => new ivec4(x, z, w, y);
        public ivec4 rbag => new ivec4(x, z, w, y);
        public ivec4 xwyz => new ivec4(x, w, y, z);
        public ivec4 ragb => new ivec4(x, w, y, z);
        public ivec4 xwzy => new ivec4(x, w, z, y);
        public ivec4 rabg => new ivec4(x, w, z, y);
        public ivec4 yxzw => new ivec4(y, x, z, w);
        public ivec4 grba => new ivec4(y, x, z, w);
        public ivec4 yxwz => new ivec4(y, x, w, z);
        public ivec4 grab => new ivec4(y, x, w, z);
        public ivec4 yzxw => new ivec4(y, z, x, w);
        public ivec4 gbra => new ivec4(y, z, x, w);
        public ivec4 yzwx => new ivec4(y, z, w, x);
        public ivec4 gbar => new ivec4(y, z, w, x);
        public ivec4 ywxz => new ivec4(y, w, x, z);
        public ivec4 garb => new ivec4(y, w, x, z);
        public ivec4 ywzx => new ivec4(y, w, z, x);
        public ivec4 gabr => new ivec4(y, w, z, x);
        public ivec4 zxyw => new ivec4(z, x, y, w);
        public ivec4 brga => new ivec4(z, x, y, w);
        public ivec4 zxwy => new ivec4(z, x, w, y);
        public ivec4 brag => new ivec4(z, x, w, y);
        public ivec4 zyxw => new ivec4(z, y, x, w);
        public ivec4 bgra => new ivec4(z, y, x, w);
        public ivec4 zywx => new ivec4(z, y, w, x);
        public ivec4 bgar => new ivec4(z, y, w, x);
        public ivec4 zwxy => new ivec4(z, w, x, y);
        public ivec4 barg => new ivec4(z, w, x, y);
        public ivec4 zwyx => new ivec4(z, w, y, x);
        public ivec4 bagr => new ivec4(z, w, y, x);
        public ivec4 wxyz => new ivec4(w, x, y, z);
        public ivec4 argb => new ivec4(w, x, y, z);
        public ivec4 wxzy => new ivec4(w, x, z, y);
        public ivec4 arbg => new ivec4(w, x, z, y);
        public ivec4 wyxz => new ivec4(w, y, x, z);
        public ivec4 agrb => new ivec4(w, y, x, z);
        public ivec4 wyzx => new ivec4(w, y, z, x);
        public ivec4 agbr => new ivec4(w, y, z, x);
        public ivec4 wzxy => new ivec4(w, z, x, y);
        public ivec4 abrg => new ivec4(w, z, x, y);
        public ivec4 wzyx => new ivec4(w, z, y, x);
        public ivec4 abgr => new ivec4(w, z, y, x);

        public static ivec4 Zero => new ivec4(0);
        public static ivec4 Zeros => new ivec4(0);
        public static ivec4 Ones => new ivec4(1);
        public static ivec4 UnitX => new ivec4(1, 0, 0, 0);
        public static ivec4 UnitY => new ivec4(0, 1, 0, 0);
        public static ivec4 UnitZ => new ivec4(0, 0, 1, 0);
        public static ivec4 UnitW => new ivec4(0, 0, 0, 1);
        public static ivec4 MinValue => new ivec4(int.MinValue);
        public static ivec4 MaxValue => new ivec4(int.MaxValue);

        public int[] Values => new[] { x, y, z, w };
        public int[] ToArray() => Values;
        public IEnumerator<int> GetEnumerator()
        {
            yield return x;
            yield return y;
            yield return z;
            yield return w;
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public float LengthSqr => (float)(x * x + y * y + z * z + w * w);
        public float Length => MathF.Sqrt(LengthSqr);
        public float Norm => Length;
        public float Norm2 => LengthSqr;
        public int Sum => (int)(x + y + z + w);
        public int MinElement => Math.Min(Math.Min(Math.Min(x, y), z), w);
        public int MaxElement => Math.Max(Math.Max(Math.Max(x, y), z), w);

        public static ivec4 operator +(ivec4 l, ivec4 r) => new ivec4((int)(l.x + r.x), (int)(l.y + r.y), (int)(l.z + r.z), (int)(l.w + r.w));
        public static ivec4 operator +(ivec4 l, int r) => new ivec4((int)(l.x + r), (int)(l.y + r), (int)(l.z + r), (int)(l.w + r));
        public static ivec4 operator +(int l, ivec4 r) => new ivec4((int)(l + r.x), (int)(l + r.y), (int)(l + r.z), (int)(l + r.w));
        public static ivec4 operator -(ivec4 l, ivec4 r) => new ivec4((int)(l.x - r.x), (int)(l.y - r.y), (int)(l.z - r.z), (int)(l.w - r.w));
        public static ivec4 operator -(ivec4 l, int r) => new ivec4((int)(l.x - r), (int)(l.y - r), (int)(l.z - r), (int)(l.w - r));
        public static ivec4 operator -(int l, ivec4 r) => new ivec4((int)(l - r.x), (int)(l - r.y), (int)(l - r.z), (int)(l - r.w));
        public static ivec4 operator *(ivec4 l, ivec4 r) => new ivec4((int)(l.x * r.x), (int)(l.y * r.y), (int)(l.z * r.z), (int)(l.w * r.w));
        public static ivec4 operator *(ivec4 l, int r) => new ivec4((int)(l.x * r), (int)(l.y * r), (int)(l.z * r), (int)(l.w * r));
        public static ivec4 operator *(int l, ivec4 r) => new ivec4((int)(l * r.x), (int)(l * r.y), (int)(l * r.z), (int)(l * r.w));
        public static ivec4 operator /(ivec4 l, ivec4 r) => new ivec4((int)(l.x / r.x), (int)(l.y / r.y), (int)(l.z / r.z), (int)(l.w / r.w));
        public static ivec4 operator /(ivec4 l, int r) => new ivec4((int)(l.x / r), (int)(l.y / r), (int)(l.z / r), (int)(l.w / r));
        public static ivec4 operator /(int l, ivec4 r) => new ivec4((int)(l / r.x), (int)(l / r.y), (int)(l / r.z), (int)(l / r.w));
        public static ivec4 operator -(ivec4 v) => new ivec4((int)-v.x, (int)-v.y, (int)-v.z, (int)-v.w);
        public static ivec4 operator +(ivec4 v) => v;
        public static bool operator ==(ivec4 l, ivec4 r) => l.x == r.x && l.y == r.y && l.z == r.z && l.w == r.w;
        public static bool operator !=(ivec4 l, ivec4 r) => !(l == r);
        public bool Equals(ivec4 other) => x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z) && w.Equals(other.w);
        public override bool Equals(object? obj) => obj is ivec4 other && Equals(other);
        /// <summary>
        /// The hash is seeded per process as in vec2, so it changes between runs, unlike GlmSharp's
        /// fixed formula.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
        public override string ToString() => ToString(", ");
        public string ToString(string separator) => string.Join(separator, x.ToString(CultureInfo.InvariantCulture), y.ToString(CultureInfo.InvariantCulture), z.ToString(CultureInfo.InvariantCulture), w.ToString(CultureInfo.InvariantCulture));
        public string ToString(string separator, IFormatProvider provider) => string.Join(separator, x.ToString(provider), y.ToString(provider), z.ToString(provider), w.ToString(provider));

        /// <summary>Parses the text that <see cref="ToString()"/> writes ("x, y, ...", invariant culture).</summary>
        public static ivec4 Parse(string s) => Parse(s, ",");
        public static ivec4 Parse(string s, string separator) => Parse(s, separator, CultureInfo.InvariantCulture);
        public static ivec4 Parse(string s, string separator, IFormatProvider provider)
        {
            if (!TryParse(s, separator, provider, out var result)) throw new FormatException($"'{s}' is not a ivec4.");
            return result;
        }
        public static bool TryParse(string s, out ivec4 result) => TryParse(s, ",", CultureInfo.InvariantCulture, out result);
        public static bool TryParse(string s, string separator, out ivec4 result) => TryParse(s, separator, CultureInfo.InvariantCulture, out result);
        public static bool TryParse(string s, string separator, IFormatProvider provider, out ivec4 result)
        {
            result = Zero;
            if (string.IsNullOrWhiteSpace(s)) return false;
            var parts = s.Split(separator);
            if (parts.Length != 4) return false;
            var values = new int[4];
            for (var i = 0; i < 4; i++)
                if (!int.TryParse(parts[i].Trim(), NumberStyles.Float, provider, out values[i])) return false;
            result = new ivec4(values);
            return true;
        }

        public static int Dot(ivec4 l, ivec4 r) => (int)(l.x * r.x + l.y * r.y + l.z * r.z + l.w * r.w);
        public static float Distance(ivec4 l, ivec4 r) => (l - r).Length;
        public static float DistanceSqr(ivec4 l, ivec4 r) => (l - r).LengthSqr;
        public static ivec4 Min(ivec4 l, ivec4 r) => new ivec4(Math.Min(l.x, r.x), Math.Min(l.y, r.y), Math.Min(l.z, r.z), Math.Min(l.w, r.w));
        public static ivec4 Max(ivec4 l, ivec4 r) => new ivec4(Math.Max(l.x, r.x), Math.Max(l.y, r.y), Math.Max(l.z, r.z), Math.Max(l.w, r.w));
        public static ivec4 Abs(ivec4 v) => new ivec4(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z), Math.Abs(v.w));
        public static ivec4 Clamp(ivec4 v, ivec4 min, ivec4 max) => new ivec4(Math.Clamp(v.x, min.x, max.x), Math.Clamp(v.y, min.y, max.y), Math.Clamp(v.z, min.z, max.z), Math.Clamp(v.w, min.w, max.w));
        public static ivec4 Clamp(ivec4 v, int min, int max) => new ivec4(Math.Clamp(v.x, min, max), Math.Clamp(v.y, min, max), Math.Clamp(v.z, min, max), Math.Clamp(v.w, min, max));

        public static explicit operator int[](ivec4 v) => v.Values;
        public static explicit operator ivec4(vec2 v) => new ivec4((int)v.x, (int)v.y, 0, 0);
        public static explicit operator ivec4(vec3 v) => new ivec4((int)v.x, (int)v.y, (int)v.z, 0);
        public static explicit operator ivec4(vec4 v) => new ivec4((int)v.x, (int)v.y, (int)v.z, (int)v.w);
        public static explicit operator ivec4(dvec2 v) => new ivec4((int)v.x, (int)v.y, 0, 0);
        public static explicit operator ivec4(dvec3 v) => new ivec4((int)v.x, (int)v.y, (int)v.z, 0);
        public static explicit operator ivec4(dvec4 v) => new ivec4((int)v.x, (int)v.y, (int)v.z, (int)v.w);
        public static explicit operator ivec4(ivec2 v) => new ivec4((int)v.x, (int)v.y, 0, 0);
        public static explicit operator ivec4(ivec3 v) => new ivec4((int)v.x, (int)v.y, (int)v.z, 0);
    }

}
