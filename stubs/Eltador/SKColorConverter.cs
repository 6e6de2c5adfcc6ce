// Replacement for the maker's base library (namespace Eltador): SKColorConverter, Json.NET conversion of SkiaSharp colours to and from "#AARRGGBB" text.
using Newtonsoft.Json;
using SkiaSharp;

namespace Eltador
{
    public class SKColorConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(SKColor) || objectType == typeof(SKColor?);

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            if (value is SKColor color)
                writer.WriteValue($"#{color.Alpha:X2}{color.Red:X2}{color.Green:X2}{color.Blue:X2}");
            else
                writer.WriteNull();
        }

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                if (objectType == typeof(SKColor?)) return null;
                throw new JsonSerializationException("A colour may not be null.");
            }
            if (reader.TokenType != JsonToken.String)
                throw new JsonSerializationException($"Unexpected token {reader.TokenType} when reading a colour.");
            var text = (string)reader.Value!;
            if (!SKColor.TryParse(text, out var color))
                throw new JsonSerializationException($"'{text}' is not a colour.");
            return color;
        }
    }
}
