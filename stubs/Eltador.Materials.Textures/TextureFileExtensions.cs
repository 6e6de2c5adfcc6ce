// Replacement for the maker's library Eltador.Materials.Textures: texture file types and texture transformations.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Eltador.Cad.Materials;
using GlmSharp;

namespace Eltador.Materials.Textures
{
    /// <summary>The file extensions (with dot, lower case) that textures may have.</summary>
    public static class TextureFileExtensions
    {
        public static IReadOnlyList<string> ImageFileExtensions { get; } = new[]
        {
            ".png", ".jpg", ".jpeg", ".bmp", ".tga", ".tif", ".tiff", ".gif", ".webp", ".dds", ".exr", ".hdr",
        };

        public static IReadOnlyList<string> VideoTextureFileExtensions { get; } = new[]
        {
            ".mp4", ".avi", ".mov", ".wmv", ".mkv", ".webm", ".m4v",
        };

        public static bool IsVideoTextureFile(this string? filePath) => HasExtension(filePath, VideoTextureFileExtensions);

        public static bool IsImageTextureFile(this string? filePath) => HasExtension(filePath, ImageFileExtensions);

        public static bool HasSupportedExtension(this string? filePath) => IsImageTextureFile(filePath) || IsVideoTextureFile(filePath);

        private static bool HasExtension(string? filePath, IEnumerable<string> extensions)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return false;
            }

            var extension = Path.GetExtension(filePath);
            return extensions.Contains(extension, StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>A texture placement split into size (in metres or factors) and rotation (degrees).</summary>
    public sealed record DecomposedTransformation(double Width, double Height, double RotationAngle);

    /// <summary>
    /// Builds and splits 3x3 texture transformations. Column vectors: column 0 = U axis scaled by 1/width,
    /// column 1 = V axis scaled by 1/height, column 2 = translation; a point maps as M * (x, y, 1).
    /// The matrix is stored so that element [2, 0] / [2, 1] (column 2) holds the offset.
    /// </summary>
    public static class TextureTransformationHelper
    {
        /// <summary>Marks a texture whose placement the CAD side decides (all zero).</summary>
        public static readonly mat3 UnsetTextureTransformation = mat3.Zero;

        public static dmat3 GetTransformationDouble(double width, double height, double rotationDegrees = 0)
        {
            if (width == 0 || height == 0)
            {
                throw new ArgumentOutOfRangeException(width == 0 ? nameof(width) : nameof(height), "A texture size must not be zero.");
            }

            double radians = rotationDegrees * Math.PI / 180.0;
            double cos = Math.Cos(radians);
            double sin = Math.Sin(radians);
            var matrix = dmat3.Identity;
            matrix[0, 0] = cos / width;
            matrix[0, 1] = sin / width;
            matrix[1, 0] = -sin / height;
            matrix[1, 1] = cos / height;
            matrix[2, 0] = 0;
            matrix[2, 1] = 0;
            matrix[2, 2] = 1;
            return matrix;
        }

        public static mat3 GetTransformation(double width, double height, double rotationDegrees = 0)
        {
            var d = GetTransformationDouble(width, height, rotationDegrees);
            var m = mat3.Identity;
            for (int c = 0; c < 3; c++)
            {
                for (int r = 0; r < 3; r++)
                {
                    m[c, r] = (float)d[c, r];
                }
            }

            return m;
        }

        public static DecomposedTransformation DecomposeTransformation(ExplicitTransformation transformation)
            => DecomposeTransformation(transformation.Transformation);

        /// <summary>The inverse of <see cref="GetTransformationDouble"/> (the offset is not part of it).</summary>
        public static DecomposedTransformation DecomposeTransformation(dmat3 matrix)
        {
            double uLength = Math.Sqrt(matrix[0, 0] * matrix[0, 0] + matrix[0, 1] * matrix[0, 1]);
            double vLength = Math.Sqrt(matrix[1, 0] * matrix[1, 0] + matrix[1, 1] * matrix[1, 1]);
            double width = uLength == 0 ? 1 : 1 / uLength;
            double height = vLength == 0 ? 1 : 1 / vLength;
            double rotation = Math.Atan2(matrix[0, 1], matrix[0, 0]) * 180.0 / Math.PI;
            return new DecomposedTransformation(width, height, rotation);
        }
    }
}
