using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Eltador.EltadorSettings;
using GlmSharp;

namespace Eltador.ViewModels.Standalone
{
    /// <summary>
    /// What the standalone export writes as JSON: the views, the visual presets they use and the
    /// light presets.
    /// </summary>
    public sealed class SceneData
    {
        public ViewData[] Views { get; init; } = Array.Empty<ViewData>();

        public Dictionary<Guid, SettingsProjection> VisualSettingsPresets { get; init; } = new();

        public Guid ActiveLightPreset { get; init; }

        public Dictionary<Guid, LightPresetData> LightPresets { get; init; } = new();
    }

    /// <summary>
    /// One CAD view: its camera and sun and the presets linked to it.
    /// </summary>
    public sealed class ViewData
    {
        public string Name { get; init; } = string.Empty;

        public bool IsFavorite { get; init; }

        /// <summary>
        /// True only for the view built from the viewport when the model has no views.
        /// </summary>
        public bool IsDefault { get; init; }

        public CameraData Camera { get; init; } = new();

        public SunPositionData SunPosition { get; init; }

        public Guid VisualSettingsPreset { get; init; }

        public Guid LightPreset { get; init; }
    }

    /// <summary>
    /// A view's camera: position and orientation in world coordinates, field of view in degrees.
    /// </summary>
    public sealed class CameraData
    {
        [JsonConverter(typeof(GlmVectorJsonConverter))]
        public dvec3 Position { get; init; }

        /// <summary>
        /// Rotation from the camera's own axes to the world, written as [x, y, z, w].
        /// </summary>
        [JsonConverter(typeof(GlmVectorJsonConverter))]
        public dquat Orientation { get; init; }

        public double FieldOfView { get; init; }

        public bool IsOrthogonal { get; init; }
    }

    /// <summary>
    /// A sun position, either given directly or by place and time; angles in degrees.
    /// </summary>
    [JsonPolymorphic(TypeDiscriminatorPropertyName = "Type")]
    [JsonDerivedType(typeof(ExplicitSunPositionData), "Explicit")]
    [JsonDerivedType(typeof(PlaceAndTimeSunPositionData), "PlaceAndTime")]
    public abstract class SunPositionData
    {
    }

    public sealed class ExplicitSunPositionData : SunPositionData
    {
        public double Altitude { get; init; }

        public double Azimuth { get; init; }
    }

    public sealed class PlaceAndTimeSunPositionData : SunPositionData
    {
        public double Longitude { get; init; }

        public double Latitude { get; init; }

        public double NorthAngle { get; init; }

        public DateTimeOffset LocalTime { get; init; }
    }

    /// <summary>
    /// A light preset: its name and the properties of each light, by the light's renderer id.
    /// </summary>
    public sealed class LightPresetData
    {
        public string Name { get; init; } = string.Empty;

        [JsonConverter(typeof(StringKeyDictionaryJsonConverter))]
        public Dictionary<object, LightPropertiesData> Lights { get; } = new();
    }

    /// <summary>
    /// One light of a preset. Rotation holds the three normalised basis columns, 9 values.
    /// </summary>
    public sealed class LightPropertiesData
    {
        [JsonConverter(typeof(GlmVectorJsonConverter))]
        public dvec3 Position { get; init; }

        public Eltador.RendererApi.EltadorAPI.LightShape Shape { get; init; }

        public Eltador.RendererApi.EltadorAPI.LightDistribution Distribution { get; init; }

        public float[] Rotation { get; init; } = Array.Empty<float>();

        public string? LightProfilePath { get; init; }

        public bool IsHidden { get; init; }

        public bool? IsVisibleInReflections { get; init; }

        [JsonConverter(typeof(GlmVectorJsonConverter))]
        public dvec4? Color { get; init; }

        public float? Radius { get; init; }

        public float? Intensity { get; init; }

        public float? Width { get; init; }

        public float? Length { get; init; }

        public float? Angle { get; init; }
    }

    /// <summary>
    /// Writes GlmSharp vectors as arrays of their components, e.g. [1,2,3].
    /// </summary>
    internal sealed class GlmVectorJsonConverter : JsonConverterFactory
    {
        public override bool CanConvert(Type typeToConvert) =>
            (Nullable.GetUnderlyingType(typeToConvert) ?? typeToConvert) is var t && (t == typeof(dvec3) || t == typeof(dvec4) || t == typeof(dquat));

        public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
        {
            var valueType = Nullable.GetUnderlyingType(typeToConvert) ?? typeToConvert;
            JsonConverter converter = valueType == typeof(dvec3) ? new Dvec3Converter() : valueType == typeof(dvec4) ? new Dvec4Converter() : new DquatConverter();
            return valueType == typeToConvert
                ? converter
                : (JsonConverter)Activator.CreateInstance(typeof(NullableConverter<>).MakeGenericType(valueType), converter)!;
        }

        /// <summary>
        /// Writes null for a missing value, else the value through the inner converter.
        /// </summary>
        private sealed class NullableConverter<T> : JsonConverter<T?> where T : struct
        {
            private readonly JsonConverter<T> _inner;

            public NullableConverter(JsonConverter inner) => _inner = (JsonConverter<T>)inner;

            public override bool HandleNull => true;

            public override T? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
                reader.TokenType == JsonTokenType.Null ? null : _inner.Read(ref reader, typeof(T), options);

            public override void Write(Utf8JsonWriter writer, T? value, JsonSerializerOptions options)
            {
                if (value is { } v)
                {
                    _inner.Write(writer, v, options);
                }
                else
                {
                    writer.WriteNullValue();
                }
            }
        }

        private sealed class Dvec3Converter : JsonConverter<dvec3>
        {
            public override dvec3 Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                var values = JsonSerializer.Deserialize<double[]>(ref reader, options)!;
                return new dvec3(values[0], values[1], values[2]);
            }

            public override void Write(Utf8JsonWriter writer, dvec3 value, JsonSerializerOptions options) =>
                JsonSerializer.Serialize(writer, new[] { value.x, value.y, value.z }, options);
        }

        private sealed class Dvec4Converter : JsonConverter<dvec4>
        {
            public override dvec4 Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                var values = JsonSerializer.Deserialize<double[]>(ref reader, options)!;
                return new dvec4(values[0], values[1], values[2], values[3]);
            }

            public override void Write(Utf8JsonWriter writer, dvec4 value, JsonSerializerOptions options) =>
                JsonSerializer.Serialize(writer, new[] { value.x, value.y, value.z, value.w }, options);
        }

        private sealed class DquatConverter : JsonConverter<dquat>
        {
            public override dquat Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                var values = JsonSerializer.Deserialize<double[]>(ref reader, options)!;
                return new dquat(values[0], values[1], values[2], values[3]);
            }

            public override void Write(Utf8JsonWriter writer, dquat value, JsonSerializerOptions options) =>
                JsonSerializer.Serialize(writer, new[] { value.x, value.y, value.z, value.w }, options);
        }
    }

    /// <summary>
    /// Writes a dictionary as a JSON object whose property names are the keys' text.
    /// </summary>
    internal sealed class StringKeyDictionaryJsonConverter : JsonConverter<Dictionary<object, LightPropertiesData>>
    {
        public override Dictionary<object, LightPropertiesData> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var byName = JsonSerializer.Deserialize<Dictionary<string, LightPropertiesData>>(ref reader, options)!;
            var result = new Dictionary<object, LightPropertiesData>();
            foreach (var (key, value) in byName)
            {
                result[key] = value;
            }

            return result;
        }

        public override void Write(Utf8JsonWriter writer, Dictionary<object, LightPropertiesData> value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            foreach (var (key, light) in value)
            {
                writer.WritePropertyName(key.ToString()!);
                JsonSerializer.Serialize(writer, light, options);
            }

            writer.WriteEndObject();
        }
    }
}
