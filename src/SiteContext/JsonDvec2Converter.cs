/*
 * Converts a two-component double vector to and from a JSON string of its components joined by a
 * comma. Invariant culture is used both ways, so the decimal separator is always a dot and the
 * comma cannot be mistaken for one.
 */
using System.Globalization;
using GlmSharp;
using Newtonsoft.Json;

namespace Eltador.ViewModels.SiteContext
{
    public class JsonDvec2Converter : JsonConverter
    {
        public override bool CanConvert(System.Type objectType)
        {
            return objectType == typeof(string);
        }

        public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            return dvec2.Parse((string) reader.Value!, ",", CultureInfo.InvariantCulture);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue(((dvec2)value).ToString(",", CultureInfo.InvariantCulture));
        }
    }
}
