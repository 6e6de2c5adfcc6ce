// Replacement for the maker's library Eltador.ExtensionMethods: conversions between float/double GlmSharp matrices, tolerant comparisons and colour normalisation.
using GlmSharp;
using SkiaSharp;

namespace Eltador.ExtensionMethods
{
    public static class MathExtensions
    {
        public const double DefaultEpsilon = 1e-5;

        public static mat4 ToFloatMat4(this dmat4 m) => (mat4)m;

        public static mat4 ToFloatMat4(this mat4 m) => m;

        public static dmat4 ToDoubleMat4(this mat4 m) => m;

        public static dmat4 ToDoubleMat4(this dmat4 m) => m;

        public static dmat3 ToDoubleMat3(this mat3 m) => m;

        public static mat3 ToFloatMat3(this dmat3 m) => (mat3)m;

        /// <summary>Whether the transformation mirrors (its 3x3 part has a negative determinant).</summary>
        public static bool IsMirrored(this dmat4 m) => new dmat3(m).Determinant < 0;

        public static bool IsMirrored(this mat4 m) => new mat3(m).Determinant < 0;

        public static bool ApproximatelyEqual(this double a, double b, double epsilon = DefaultEpsilon) => Math.Abs(a - b) <= epsilon;

        public static bool ApproximatelyEqual(this float a, float b, double epsilon = DefaultEpsilon) => Math.Abs(a - b) <= epsilon;

        public static bool ApproximatelyEqual(this vec2 a, vec2 b, double epsilon = DefaultEpsilon) => Components(a.Values, b.Values, epsilon);

        public static bool ApproximatelyEqual(this vec3 a, vec3 b, double epsilon = DefaultEpsilon) => Components(a.Values, b.Values, epsilon);

        public static bool ApproximatelyEqual(this vec4 a, vec4 b, double epsilon = DefaultEpsilon) => Components(a.Values, b.Values, epsilon);

        public static bool ApproximatelyEqual(this dvec2 a, dvec2 b, double epsilon = DefaultEpsilon) => Components(a.Values, b.Values, epsilon);

        public static bool ApproximatelyEqual(this dvec3 a, dvec3 b, double epsilon = DefaultEpsilon) => Components(a.Values, b.Values, epsilon);

        public static bool ApproximatelyEqual(this dvec4 a, dvec4 b, double epsilon = DefaultEpsilon) => Components(a.Values, b.Values, epsilon);

        /// <summary>Whether both quaternions describe (nearly) the same rotation; q and -q are the same rotation.</summary>
        public static bool ApproximatelyEqual(this quat a, quat b, double epsilon = DefaultEpsilon)
            => Components(a.Values, b.Values, epsilon) || Components(a.Values, (-b).Values, epsilon);

        public static bool ApproximatelyEqual(this dquat a, dquat b, double epsilon = DefaultEpsilon)
            => Components(a.Values, b.Values, epsilon) || Components(a.Values, (-b).Values, epsilon);

        public static bool ApproximatelyEqual(this mat4 a, mat4 b, double epsilon = DefaultEpsilon) => Components(a.Values1D, b.Values1D, epsilon);

        public static bool ApproximatelyEqual(this dmat4 a, dmat4 b, double epsilon = DefaultEpsilon) => Components(a.Values1D, b.Values1D, epsilon);

        private static bool Components(float[] a, float[] b, double epsilon)
        {
            for (var i = 0; i < a.Length; i++)
                if (Math.Abs(a[i] - b[i]) > epsilon) return false;
            return true;
        }

        private static bool Components(double[] a, double[] b, double epsilon)
        {
            for (var i = 0; i < a.Length; i++)
                if (Math.Abs(a[i] - b[i]) > epsilon) return false;
            return true;
        }

        /// <summary>The colour's channels as values in [0, 1]: (alpha, red, green, blue).</summary>
        public static (float a, float r, float g, float b) ToNormalisedValues(this SKColor color)
            => (color.Alpha / 255f, color.Red / 255f, color.Green / 255f, color.Blue / 255f);
    }
}

namespace Eltador.ExtensionMethods
{
    public static class ConcurrentDictionaryExtensions
    {
        /// <summary>Removes the entry only if the key still maps to <paramref name="value"/> (atomic compare-and-remove).</summary>
        public static bool CompareRemove<TKey, TValue>(this System.Collections.Concurrent.ConcurrentDictionary<TKey, TValue> dictionary, TKey key, TValue value)
            where TKey : notnull
            => dictionary.TryRemove(new KeyValuePair<TKey, TValue>(key, value));
    }
}

namespace Eltador.ExtensionMethods
{
    using GlmSharp;

    public static class TransformExtensions
    {
        /// <summary>The point transformed by the matrix (w = 1, divided by the resulting w when that is not 1).</summary>
        public static vec3 ApplyTransform(this vec3 point, mat4 matrix)
        {
            var p = matrix * new vec4(point, 1f);
            return p.w != 0f && p.w != 1f ? p.xyz / p.w : p.xyz;
        }

        public static dvec3 ApplyTransform(this dvec3 point, dmat4 matrix)
        {
            var p = matrix * new dvec4(point, 1.0);
            return p.w != 0.0 && p.w != 1.0 ? p.xyz / p.w : p.xyz;
        }

        /// <summary>
        /// The renderer's placeholder transformation of an affine matrix: the translation (column 3) and the 3x3 rotation/scale part,
        /// column by column.
        /// </summary>
        public static Eltador.RendererApi.PlaceholderTransformation ToPlaceholderTransformation(this mat4 m) => new()
        {
            Translation = [m.m30, m.m31, m.m32],
            RotationScale = [m.m00, m.m01, m.m02, m.m10, m.m11, m.m12, m.m20, m.m21, m.m22],
        };

        public static Eltador.RendererApi.PlaceholderTransformation ToPlaceholderTransformation(this dmat4 m) => ((mat4)m).ToPlaceholderTransformation();
    }
}

namespace Eltador.ExtensionMethods
{
    using System.Runtime.InteropServices;

    public static class MarshallingHelper
    {
        /// <summary>Copies <paramref name="count"/> consecutive structs from native memory at <paramref name="pointer"/> into a new array.</summary>
        public static T[] MarshallToStructArray<T>(uint count, IntPtr pointer) where T : struct
        {
            if (count == 0) return Array.Empty<T>();
            if (pointer == IntPtr.Zero) throw new ArgumentNullException(nameof(pointer));
            var size = Marshal.SizeOf<T>();
            var result = new T[count];
            for (var i = 0; i < count; i++)
                result[i] = Marshal.PtrToStructure<T>(pointer + i * size);
            return result;
        }
    }
}
