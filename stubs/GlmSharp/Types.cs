// Replacement for the third-party library GlmSharp (not served): the GlmSharp.Swizzle namespace (swizzle view of a vector).
namespace GlmSharp.Swizzle
{
    /// <summary>Swizzle view of a <see cref="GlmSharp.vec3"/> (component reordering, e.g. <c>v.swizzle.zyx</c>).</summary>
    public readonly struct swizzle_vec3
    {
        private readonly float x, y, z;

        public swizzle_vec3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public GlmSharp.vec2 xy => new(x, y);
        public GlmSharp.vec2 xz => new(x, z);
        public GlmSharp.vec2 yz => new(y, z);
        public GlmSharp.vec3 xyz => new(x, y, z);
        public GlmSharp.vec3 zyx => new(z, y, x);
    }
}

namespace GlmSharp
{
    public partial struct vec3
    {
        public Swizzle.swizzle_vec3 swizzle => new(x, y, z);
    }
}
