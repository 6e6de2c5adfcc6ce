// Replacement for the third-party library GlmSharp (not served): how Newtonsoft.Json reads and writes the vectors (as {"x":..,"y":..,"z":..} objects; arrays are read too).
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GlmSharp
{
    [JsonConverter(typeof(VectorJsonConverter))]
    public partial struct vec2
    {
    }

    [JsonConverter(typeof(VectorJsonConverter))]
    public partial struct vec3
    {
    }

    [JsonConverter(typeof(VectorJsonConverter))]
    public partial struct vec4
    {
    }

    [JsonConverter(typeof(VectorJsonConverter))]
    public partial struct dvec2
    {
    }

    [JsonConverter(typeof(VectorJsonConverter))]
    public partial struct dvec3
    {
    }

    /// <summary>
    /// Writes vec2/vec3/vec4 (and the double vectors dvec2/dvec3) as objects with the lower-case component names; reads such objects
    /// (names in any case, missing components 0) or arrays of the components.
    /// </summary>
    public sealed class VectorJsonConverter : JsonConverter
    {
        private static readonly string[] Names = { "x", "y", "z", "w" };

        public override bool CanConvert(Type objectType)
        {
            var type = Nullable.GetUnderlyingType(objectType) ?? objectType;
            return type == typeof(vec2) || type == typeof(vec3) || type == typeof(vec4) || type == typeof(dvec2) || type == typeof(dvec3);
        }

        private static int Dimension(Type type) => type == typeof(vec2) || type == typeof(dvec2) ? 2 : type == typeof(vec3) || type == typeof(dvec3) ? 3 : 4;

        /// <summary>
        /// Each component is widened to double before it is written, so a float vector with x =
        /// 0.1f comes out as "x":0.10000000149011612. GlmSharp itself has no Newtonsoft converter,
        /// and Newtonsoft writes such IReadOnlyList types as plain arrays, as it still does here
        /// for dvec4 and the int vectors.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            if (value is null)
            {
                writer.WriteNull();
                return;
            }

            var components = value is IReadOnlyList<double> doubles ? doubles : ((IReadOnlyList<float>)value).Select(c => (double)c).ToList();
            writer.WriteStartObject();
            for (var i = 0; i < components.Count; i++)
            {
                writer.WritePropertyName(Names[i]);
                writer.WriteValue(components[i]);
            }
            writer.WriteEndObject();
        }

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            var type = Nullable.GetUnderlyingType(objectType) ?? objectType;
            var token = JToken.Load(reader);
            if (token.Type == JTokenType.Null)
            {
                return type == objectType ? Activator.CreateInstance(type) : null;
            }

            var values = new double[Dimension(type)];
            switch (token)
            {
                case JObject obj:
                    for (var i = 0; i < values.Length; i++)
                    {
                        var component = obj.GetValue(Names[i], StringComparison.OrdinalIgnoreCase);
                        values[i] = component is null || component.Type == JTokenType.Null ? 0 : component.Value<double>();
                    }
                    break;
                case JArray array:
                    for (var i = 0; i < values.Length && i < array.Count; i++)
                    {
                        values[i] = array[i].Value<double>();
                    }
                    break;
                default:
                    throw new JsonSerializationException($"Unexpected token {token.Type} for {type.Name}.");
            }

            if (type == typeof(dvec2) || type == typeof(dvec3))
            {
                return type == typeof(dvec2) ? new dvec2(values[0], values[1]) : new dvec3(values[0], values[1], values[2]);
            }

            var floats = values.Select(v => (float)v).ToArray();
            return type == typeof(vec2) ? new vec2(floats) : type == typeof(vec3) ? new vec3(floats) : new vec4(floats);
        }
    }
}
