// Replacement for the maker's site-context library (Eltador.SiteContext.DataTypes): JSON for the GlmSharp vectors of the stored site context (written as number arrays, read back from them).
using GlmSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Eltador.SiteContext.DataTypes;

/// <summary>Writes a <see cref="dvec2"/> or <see cref="dvec3"/> as [x, y(, z)] and reads it back (GlmSharp vectors are enumerables, which Newtonsoft cannot rebuild).</summary>
public sealed class GlmVectorJsonConverter : JsonConverter
{
    public override bool CanConvert(Type objectType) => objectType == typeof(dvec2) || objectType == typeof(dvec3);

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        double[] components = value switch
        {
            dvec2 v => [v.x, v.y],
            dvec3 v => [v.x, v.y, v.z],
            _ => throw new JsonSerializationException($"Not a vector: {value?.GetType()}"),
        };
        writer.WriteStartArray();
        foreach (double c in components)
        {
            writer.WriteValue(c);
        }

        writer.WriteEndArray();
    }

    public override object ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        double[] c = JArray.Load(reader).Select(t => (double)t).ToArray();
        return objectType == typeof(dvec2) ? new dvec2(c[0], c[1]) : new dvec3(c[0], c[1], c[2]);
    }
}
