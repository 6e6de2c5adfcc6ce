/*
 * Writes a 4x4 float matrix as a flat JSON array of its 16 values in the order the matrix
 * enumerates them. Reading loads the array and passes the values to the mat4 constructor in the
 * same order, so a written matrix reads back unchanged.
 */
using System.Linq;
using Newtonsoft.Json;
using GlmSharp;
using Newtonsoft.Json.Linq;
using System;

namespace Eltador.ViewModels.SiteContext
{
    public sealed class Mat4Converter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var matrix = (mat4)value;
            writer.WriteStartArray();
            foreach (var f in matrix)
            {
                writer.WriteValue(f);
            }
            writer.WriteEndArray();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Fewer than 16 values throws an index exception below; any values past the sixteenth
            // are ignored.
            var values = JArray.Load(reader).Values<float>().ToArray();
            
            return new mat4(
                values[0], values[1], values[2], values[3], 
                values[4], values[5], values[6], values[7], 
                values[8], values[9], values[10], values[11], 
                values[12], values[13], values[14], values[15]);
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(mat4);
        }
    }
}
