/*
 * Reads asset definition JSON in two ways. ParseHeadOnly walks a stream token by token and returns
 * as soon as the five summary properties it needs have been read. ParseDefinition deserializes a
 * full AssetDefinition from a string with the serializer created in the constructor.
 * TryParseDefinition wraps ParseDefinition and logs a failure instead of throwing it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Eltador.Cad.Assets;
using Eltador.FileFormats;
using Newtonsoft.Json;
using SkiaSharp;

namespace Eltador.ViewModels.Assets;

public class AssetDefinitionParser
{
    /// <summary>
    /// Public property names of AssetDefinition and AssetOutline. ParseHeadOnly uses them to tell
    /// properties it may pass over from data it rejects.
    /// </summary>
    private static readonly HashSet<string> AssetDefinitionProperties = new HashSet<string>(
        new[] { typeof(AssetDefinition), typeof(AssetOutline) }
            .SelectMany(t => t.GetProperties())
            .Select(pi => pi.Name), StringComparer.InvariantCultureIgnoreCase);

    private readonly ILogger _logger;
    private readonly JsonSerializer _serializer;

    public AssetDefinitionParser(ILogger logger)
    {
        _logger = logger;
        _serializer = JsonSerializer.Create();
    }

    public (Guid accessKey, AssetDefinitionHead assetDefinitionHead) ParseHeadOnly(Stream stream)
    {
        Guid key = default;
        string name = null;
        string category = null;
        List<string> tags = new List<string>();
        int revision = 0;

        // Counts the five handled properties: Id, Name, Category, Tags and Revision. After the
        // fifth is read, the method returns without reading the rest of the stream.
        int requiredPropertiesLeft = 5;

        // CloseInput false keeps the caller's stream open when the reader is disposed.
        using var reader = new JsonTextReader(new StreamReader(stream)) { CloseInput = false };
            
        // Returns true when the current property is one of the five handled ones. Returns false
        // when it is another known definition or outline property; its value tokens are then
        // passed over by the outer loop, since they are not property names.
        bool ReadDefinitionHeadProperty()
        {
            switch (reader.Value)
            {
                case "Id":
                    key = Guid.Parse(reader.ReadAsString());
                    break;
                case "Name":
                    name = reader.ReadAsString();
                    break;
                case "Category":
                    category = reader.ReadAsString();
                    break;
                case "Tags":
                    // Reads the array's tokens and collects the strings until EndArray. A null
                    // value or the end of input stops early and keeps the tags read so far.
                    do
                    {
                        if (!reader.Read() || reader.TokenType == JsonToken.Null)
                        {
                            break;
                        }

                        if (reader.TokenType == JsonToken.String)
                        {
                            tags.Add((string)reader.Value);
                        }
                    }
                    while (reader.TokenType != JsonToken.EndArray);

                    break;
                case "Revision":
                    // Value throws when the token is null, so a null Revision fails the parse.
                    revision = reader.ReadAsInt32().Value;
                    break;
                default:
                    if (!AssetDefinitionProperties.Contains(reader.Value))
                    {
                        throw new ArgumentException("The JSON stream contained unrecognised data.");
                    }
                    return false;
            }
            return true;
        }

        while (reader.Read())
        {
            if (reader.TokenType == JsonToken.PropertyName)
            {
                if (!ReadDefinitionHeadProperty())
                {
                    continue;
                }

                if (--requiredPropertiesLeft == 0)
                {
                    // IsEltadorAsset is true only for a non-zero Revision.
                    return (key, new AssetDefinitionHead(name, category, tags.ToArray(), revision != 0));
                }
            }
        }
            
        // Reached when the input ends before all five handled properties were read.
        throw new ArgumentException("The JSON stream did not contain the required asset data.", nameof(stream));
    }

    public bool TryParseDefinition(string data, out AssetDefinition definition)
    {
        try
        {
            definition = ParseDefinition(data);
            return true;
        }
        catch (Exception e)
        {
            // Any failure, including malformed JSON, is logged and reported as false with a null
            // definition.
            _logger.LogException(e);
        }

        definition = null;
        return false;
    }

    public AssetDefinition ParseDefinition(string data)
    {
        using var jsonReader = new JsonTextReader(new StringReader(data));

        return _serializer.Deserialize<AssetDefinition>(jsonReader);
    }
}
