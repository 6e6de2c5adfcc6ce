// Replacement for the maker's library Eltador.UnitConversion: colour unit conversions (sRGB-encoded to linear values).
namespace Eltador.UnitConversion
{
    public static class ColorUnitConverter
    {
        /// <summary>Converts one sRGB-encoded channel in [0, 1] to linear light (the sRGB transfer function).</summary>
        public static float RgbSingleToLinearSingle(float value)
        {
            var c = Math.Clamp(value, 0f, 1f);
            return c <= 0.04045f ? c / 12.92f : MathF.Pow((c + 0.055f) / 1.055f, 2.4f);
        }

        /// <summary>Converts one linear channel in [0, 1] to its sRGB encoding.</summary>
        public static float LinearSingleToRgbSingle(float value)
        {
            var c = Math.Clamp(value, 0f, 1f);
            return c <= 0.0031308f ? c * 12.92f : 1.055f * MathF.Pow(c, 1f / 2.4f) - 0.055f;
        }
    }
}
