// Replacement for the maker's library Eltador.Materials: default values, colour conversions and helpers of the material model.
using System;
using Eltador.Cad.Materials;
using GlmSharp;
using SkiaSharp;

namespace Eltador.Materials
{
    /// <summary>The values a material takes when its settings leave them open.</summary>
    public static class MaterialDefaults
    {
        public const float Metallic = 0f;
        public const float Opacity = 1f;
        public const float Roughness = 0.5f;
        public const float Specular = 0.5f;

        /// <summary>No explicit colour: the CAD object's own colour is used.</summary>
        public static readonly SKColor AlbedoColor = SKColors.Transparent;

        /// <summary>The colour blended with a texture.</summary>
        public static readonly SKColor DiffuseColor = SKColors.White;

        public static readonly SKColor TintColor = SKColors.White;

        public static readonly SKColor EmissiveColor = SKColors.White;

        public static readonly SKColor WaterColor = new(0x2E, 0x5C, 0x6E);
    }

    /// <summary>Conversions between the editor's colours and the material model's colours.</summary>
    public static class MaterialColorExtensions
    {
        /// <summary>A transparent colour stands for the CAD object's own colour.</summary>
        public static ColorSource ToColorSource(this SKColor color)
            => color.Alpha == 0 ? new PerObjectColor() : new ExplicitColor { Color = color.ToDvec3() };

        public static dvec3 ToDvec3(this SKColor color) => new(color.Red / 255.0, color.Green / 255.0, color.Blue / 255.0);

        /// <summary>An explicit colour becomes opaque; the object's colour (or none) becomes transparent.</summary>
        public static SKColor ToColor(this ColorSource? colorSource)
            => colorSource is ExplicitColor explicitColor ? explicitColor.Color.ToColor() : SKColors.Transparent;

        public static SKColor ToColor(this dvec3 color) => new(ToByte(color.x), ToByte(color.y), ToByte(color.z));

        public static SKColor ToColor(this float[] rgb) => new(ToByte(rgb[0]), ToByte(rgb[1]), ToByte(rgb[2]), rgb.Length > 3 ? ToByte(rgb[3]) : (byte)255);

        public static SKColor ToColor(this double[] rgb) => new(ToByte(rgb[0]), ToByte(rgb[1]), ToByte(rgb[2]), rgb.Length > 3 ? ToByte(rgb[3]) : (byte)255);

        private static byte ToByte(double value) => (byte)Math.Round(Math.Clamp(value, 0.0, 1.0) * 255.0);
    }

    /// <summary>Converts the water's wind between a direction vector and intensity plus angle.</summary>
    public static class WaterParamsHelper
    {
        /// <summary>The angle is normalised to 0..1 of a full turn, counter-clockwise from +X.</summary>
        public static (double intensity, double angle) ConvertWindDirectionToIntensityAndNormalizedAngle(double directionX, double directionY)
        {
            double intensity = Math.Sqrt(directionX * directionX + directionY * directionY);
            if (intensity == 0)
            {
                return (0, 0);
            }

            double angle = Math.Atan2(directionY, directionX) / (2 * Math.PI);
            if (angle < 0)
            {
                angle += 1;
            }

            return (intensity, angle);
        }

        public static dvec2 ConvertWindIntensityAndAngleToDirection(double intensity, double normalizedAngle)
        {
            double radians = normalizedAngle * 2 * Math.PI;
            return new dvec2(Math.Cos(radians) * intensity, Math.Sin(radians) * intensity);
        }
    }
}
