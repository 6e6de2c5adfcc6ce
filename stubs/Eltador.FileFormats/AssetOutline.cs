// Replacement for the maker's library Eltador.FileFormats: the outline (footprint mesh) of an asset.
using System;
using GlmSharp;

namespace Eltador.FileFormats
{
    /// <summary>A triangle mesh outlining an asset: points and, three per triangle, indices into them.</summary>
    public class AssetOutline
    {
        public vec3[] Points { get; set; } = Array.Empty<vec3>();

        public int[] TriangleIndices { get; set; } = Array.Empty<int>();
    }
}
