// Replacement for the maker's library Eltador.VRay.Material: reads V-Ray material (.vrmat) files into plain material and texture parameters.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Eltador.VRay.Material
{
    public enum MaterialType
    {
        Standard = 0,
        Glass = 1,
        Metal = 2,
        Liquid = 3,
        Light = 4,
        Fog = 5,
    }

    public enum BumpMapType
    {
        None = 0,
        Emboss = 1,
        Deboss = 2,
        Normal = 3,
    }

    public enum TextureType
    {
        Diffuse = 0,
        Mask = 1,
        Bump = 2,
        Roughness = 3,
        Metallic = 4,
        Emissive = 5,
    }

    /// <summary>The result of <see cref="VrmatConvert.ProcessVrmatFile"/>.</summary>
    public enum ConvertResult
    {
        Success = 0,
        /// <summary>The file is readable but a value is missing, unknown or out of range.</summary>
        InvalidParameters = 1,
        /// <summary>The file cannot be read or is no V-Ray material.</summary>
        ParsingFailed = 2,
        /// <summary>The material cannot be expressed in these parameters (not produced by this reader).</summary>
        ConversionFailed = 3,
    }

    public readonly struct Color
    {
        public Color(float red, float green, float blue, float alpha = 1f)
        {
            Red = red;
            Green = green;
            Blue = blue;
            Alpha = alpha;
        }

        public float Red { get; }
        public float Green { get; }
        public float Blue { get; }
        public float Alpha { get; }

        public static Color White => new(1f, 1f, 1f);
    }

    /// <summary>A 3x3 matrix, indexed [row, column].</summary>
    public readonly struct Matrix
    {
        private readonly float[]? _values;

        public Matrix(float[] rowMajorValues)
        {
            if (rowMajorValues.Length != 9)
            {
                throw new ArgumentException("A 3x3 matrix has 9 values.", nameof(rowMajorValues));
            }

            _values = (float[])rowMajorValues.Clone();
        }

        public static Matrix Identity => new(new float[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 });

        public float this[int row, int column] => _values is null ? (row == column ? 1f : 0f) : _values[(row * 3) + column];
    }

    public struct TextureParams
    {
        public string FileName { get; set; }
        public TextureType Type { get; set; }
        public Matrix Matrix { get; set; }
        public float Brightness { get; set; }
        public bool IsInverted { get; set; }
    }

    public struct MaterialParams
    {
        public MaterialType MaterialType { get; set; }
        public Color AlbedoColor { get; set; }
        public float ImageFade { get; set; }
        public float Opacity { get; set; }
        public Color TintColor { get; set; }
        public Color EmissiveColor { get; set; }
        public float BumpAmount { get; set; }
        public BumpMapType BumpMapType { get; set; }
        public float Roughness { get; set; }
        public float Metallic { get; set; }
        public float Specular { get; set; }
        public float Refraction { get; set; }
        public bool IsDoubleSided { get; set; }
        public bool IsSolidGlass { get; set; }
    }

    /// <summary>
    /// Reads .vrmat files. The file is XML:
    /// <code>
    /// &lt;VRayMaterial type="Standard"&gt;
    ///   &lt;AlbedoColor r="0.8" g="0.8" b="0.8"/&gt; &lt;TintColor .../&gt; &lt;EmissiveColor .../&gt;
    ///   &lt;ImageFade&gt;1&lt;/ImageFade&gt; &lt;Opacity&gt;1&lt;/Opacity&gt; &lt;BumpAmount&gt;1&lt;/BumpAmount&gt; &lt;BumpMapType&gt;Emboss&lt;/BumpMapType&gt;
    ///   &lt;Roughness&gt;0.5&lt;/Roughness&gt; &lt;Metallic&gt;0&lt;/Metallic&gt; &lt;Specular&gt;0.5&lt;/Specular&gt; &lt;Refraction&gt;1.5&lt;/Refraction&gt;
    ///   &lt;DoubleSided&gt;false&lt;/DoubleSided&gt; &lt;SolidGlass&gt;false&lt;/SolidGlass&gt;
    ///   &lt;Texture type="Diffuse" file="tex/d.png" brightness="1" inverted="false" matrix="1 0 0 0 1 0 0 0 1"/&gt;
    /// &lt;/VRayMaterial&gt;
    /// </code>
    /// Every element is optional; numbers use the invariant culture; the matrix is row by row.
    /// </summary>
    public static class VrmatConvert
    {
        public const string RootElementName = "VRayMaterial";

        public static ConvertResult ProcessVrmatFile(string filePath, out MaterialParams materialParams, out TextureParams[] texturesParams)
        {
            materialParams = Defaults();
            texturesParams = Array.Empty<TextureParams>();

            XDocument document;
            try
            {
                document = XDocument.Load(filePath);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or XmlException or ArgumentException or NotSupportedException)
            {
                return ConvertResult.ParsingFailed;
            }

            var root = document.Root;
            if (root is null || root.Name.LocalName != RootElementName)
            {
                return ConvertResult.ParsingFailed;
            }

            try
            {
                var parameters = Defaults();
                if (root.Attribute("type") is { } type)
                {
                    parameters.MaterialType = ParseEnum<MaterialType>(type.Value);
                }

                parameters.AlbedoColor = ReadColor(root, "AlbedoColor", parameters.AlbedoColor);
                parameters.TintColor = ReadColor(root, "TintColor", parameters.TintColor);
                parameters.EmissiveColor = ReadColor(root, "EmissiveColor", parameters.EmissiveColor);
                parameters.ImageFade = ReadFraction(root, "ImageFade", parameters.ImageFade);
                parameters.Opacity = ReadFraction(root, "Opacity", parameters.Opacity);
                parameters.BumpAmount = ReadFloat(root, "BumpAmount", parameters.BumpAmount);
                if (root.Element("BumpMapType") is { } bumpMapType)
                {
                    parameters.BumpMapType = ParseEnum<BumpMapType>(bumpMapType.Value);
                }

                parameters.Roughness = ReadFraction(root, "Roughness", parameters.Roughness);
                parameters.Metallic = ReadFraction(root, "Metallic", parameters.Metallic);
                parameters.Specular = ReadFraction(root, "Specular", parameters.Specular);
                parameters.Refraction = ReadFloat(root, "Refraction", parameters.Refraction);
                if (parameters.Refraction < 1f)
                {
                    throw new FormatException("The refraction index is below 1.");
                }

                parameters.IsDoubleSided = ReadBool(root, "DoubleSided", parameters.IsDoubleSided);
                parameters.IsSolidGlass = ReadBool(root, "SolidGlass", parameters.IsSolidGlass);

                var textures = new List<TextureParams>();
                foreach (var texture in root.Elements("Texture"))
                {
                    var file = texture.Attribute("file")?.Value;
                    if (string.IsNullOrWhiteSpace(file))
                    {
                        throw new FormatException("A texture has no file.");
                    }

                    textures.Add(new TextureParams
                    {
                        FileName = file,
                        Type = ParseEnum<TextureType>(texture.Attribute("type")?.Value ?? nameof(TextureType.Diffuse)),
                        Matrix = texture.Attribute("matrix") is { } matrix ? new Matrix(ParseFloats(matrix.Value, 9)) : Matrix.Identity,
                        Brightness = texture.Attribute("brightness") is { } brightness ? ParseFloat(brightness.Value) : 1f,
                        IsInverted = texture.Attribute("inverted") is { } inverted && bool.Parse(inverted.Value),
                    });
                }

                materialParams = parameters;
                texturesParams = textures.ToArray();
                return ConvertResult.Success;
            }
            catch (Exception e) when (e is FormatException or ArgumentException or OverflowException)
            {
                return ConvertResult.InvalidParameters;
            }
        }

        private static MaterialParams Defaults() => new()
        {
            MaterialType = MaterialType.Standard,
            AlbedoColor = new Color(0.8f, 0.8f, 0.8f),
            TintColor = Color.White,
            EmissiveColor = Color.White,
            ImageFade = 1f,
            Opacity = 1f,
            BumpAmount = 1f,
            BumpMapType = BumpMapType.None,
            Roughness = 0.5f,
            Metallic = 0f,
            Specular = 0.5f,
            Refraction = 1.5f,
        };

        private static T ParseEnum<T>(string value) where T : struct, Enum
            => Enum.TryParse<T>(value.Trim(), ignoreCase: true, out var result) && Enum.IsDefined(result)
                ? result
                : throw new FormatException($"'{value}' is no {typeof(T).Name}.");

        private static float ParseFloat(string value)
        {
            var result = float.Parse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
            return float.IsFinite(result) ? result : throw new FormatException($"'{value}' is no finite number.");
        }

        private static float[] ParseFloats(string value, int count)
        {
            var values = value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Select(ParseFloat).ToArray();
            return values.Length == count ? values : throw new FormatException($"Expected {count} numbers, found {values.Length}.");
        }

        private static float ReadFloat(XElement root, string name, float fallback)
            => root.Element(name) is { } element ? ParseFloat(element.Value) : fallback;

        private static float ReadFraction(XElement root, string name, float fallback)
        {
            var value = ReadFloat(root, name, fallback);
            return value is >= 0f and <= 1f ? value : throw new FormatException($"{name} must lie in 0..1.");
        }

        private static bool ReadBool(XElement root, string name, bool fallback)
            => root.Element(name) is { } element ? bool.Parse(element.Value.Trim()) : fallback;

        private static Color ReadColor(XElement root, string name, Color fallback)
        {
            if (root.Element(name) is not { } element)
            {
                return fallback;
            }

            float Component(string attribute, float defaultValue)
            {
                var component = element.Attribute(attribute) is { } a ? ParseFloat(a.Value) : defaultValue;
                return component is >= 0f and <= 1f ? component : throw new FormatException($"{name}.{attribute} must lie in 0..1.");
            }

            return new Color(Component("r", fallback.Red), Component("g", fallback.Green), Component("b", fallback.Blue), Component("a", 1f));
        }
    }
}
