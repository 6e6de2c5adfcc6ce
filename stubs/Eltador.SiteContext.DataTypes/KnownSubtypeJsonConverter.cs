// Replacement for the maker's site-context library (Eltador.SiteContext.DataTypes): JSON for the polymorphic data types, so that the site context stored in a drawing reads back with its element kinds.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Eltador.SiteContext.DataTypes;

/// <summary>Writes the runtime type's name beside the object's properties and reads it back into that type.</summary>
public sealed class KnownSubtypeJsonConverter : JsonConverter
{
    private const string KindProperty = "$kind";

    public override bool CanConvert(Type objectType) => true;

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        if (value is null)
        {
            writer.WriteNull();
            return;
        }

        JObject o = JObject.FromObject(value, Without(value.GetType(), serializer));
        o.AddFirst(new JProperty(KindProperty, value.GetType().Name));
        o.WriteTo(writer);
    }

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null)
        {
            return null;
        }

        JObject o = JObject.Load(reader);
        string? kind = o.Value<string>(KindProperty);
        Type type = kind is null || kind == objectType.Name
            ? objectType
            : objectType.Assembly.GetTypes().Single(t => t.Name == kind && objectType.IsAssignableFrom(t));
        o.Remove(KindProperty);
        return o.ToObject(type, Without(type, serializer));
    }

    // A serializer like the given one that does not use this converter for the one type at hand (its nested values still do).
    private static JsonSerializer Without(Type type, JsonSerializer serializer)
    {
        JsonSerializer inner = JsonSerializer.CreateDefault();
        inner.ContractResolver = new ResolverWithout(type);
        foreach (JsonConverter converter in serializer.Converters)
        {
            inner.Converters.Add(converter);
        }

        return inner;
    }

    private sealed class ResolverWithout(Type type) : DefaultContractResolver
    {
        protected override JsonContract CreateContract(Type objectType)
        {
            JsonContract contract = base.CreateContract(objectType);
            if (objectType == type)
            {
                contract.Converter = null;
            }

            return contract;
        }
    }
}
