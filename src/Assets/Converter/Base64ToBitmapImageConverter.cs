/*
 * Converts SkiaSharp bitmaps to and from JSON strings: reading Base64-decodes the token's text and
 * decodes those bytes into an SKBitmap, while writing encodes the bitmap as PNG and emits the
 * bytes as Base64 text.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using SkiaSharp;

namespace Eltador.ViewModels.Assets.Converter;

internal class Base64ToBitmapImageConverter : JsonConverter
{
    public override bool CanConvert(Type objectType)
    {
        return objectType == typeof(string);
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        return SKBitmap.Decode(Convert.FromBase64String((string)reader.Value));
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        var skBitmap = (SKBitmap)value;

        using var memoryStream = new MemoryStream();
        // The encoded bytes are collected in memory first because Base64 conversion needs the
        // whole byte array at once.
        skBitmap.Encode(memoryStream, SKEncodedImageFormat.Png, 100);
        var base64String = Convert.ToBase64String(memoryStream.ToArray());
        writer.WriteValue(base64String);
    }
}
