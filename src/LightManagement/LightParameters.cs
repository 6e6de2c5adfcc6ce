/*
 * Defines the saved form of a light preset: a version number and a map from CAD persistent ids to
 * a named set of optional light properties. Json.NET writes that map as a JSON object keyed by
 * each id's string form. It reads each key back by splitting it on commas.
 */
using Eltador.SceneModel;
using GlmSharp;
using Newtonsoft.Json;

namespace Eltador.ViewModels.LightManagement;

[Serializable]
public sealed record LightPreset
{
    public LightPreset() =>
        Version = 1;

    /// <summary>
    /// Record copy constructor used by `with` expressions; it assigns the same Lights reference, so
    /// the copy and the original share one dictionary and changes through either show in both.
    /// </summary>
    private LightPreset(LightPreset original)
	{
		Version = original.Version;
		Lights = original.Lights;
	}

	public int Version { get; init; } = 1;

    [JsonConverter(typeof(CadPersistentIdDictionaryConverter))]
    public Dictionary<CadPersistentId, LightConfig> Lights { get; init; } = new();
}

[Serializable]
public record struct LightConfig(string Name, LightProperties Properties);

[Serializable]
public record struct LightProperties(
    bool IsHidden = false,
    bool? IsVisibleInReflections = null,
    vec4? Color = null,
    float? Radius = null,
    float? Intensity = null,
    float? Width = null,
    float? Length = null,
    float? Angle = null
)
{
}

internal sealed class CadPersistentIdDictionaryConverter : JsonConverter<Dictionary<CadPersistentId, LightConfig>>
{
    public override void WriteJson(JsonWriter writer, Dictionary<CadPersistentId, LightConfig>? value, JsonSerializer serializer)
    {
        writer.WriteStartObject();

        // A null dictionary is still written as an empty object `{}`, so ReadJson gets an empty
        // map back rather than null.
        if (value is not null)
        {
            foreach (var (id, config) in value)
            {
                // ReadJson rebuilds the id by splitting this key on commas, so the string form and
                // that parsing must stay in step.
                writer.WritePropertyName(id.ToString());
                serializer.Serialize(writer, config);
            }
        }

        writer.WriteEndObject();
    }

    public override Dictionary<CadPersistentId, LightConfig> ReadJson(JsonReader reader, Type objectType, Dictionary<CadPersistentId, LightConfig>? existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        var result = new Dictionary<CadPersistentId, LightConfig>();

        // Any other opening token, such as a JSON null, yields an empty dictionary; existingValue
        // is never used.
        if (reader.TokenType == JsonToken.StartObject)
        {
            // The loop ends at the first token that is not a property name, normally the closing
            // EndObject.
            while (reader.Read() && reader.TokenType == JsonToken.PropertyName)
			{
                var id = new CadPersistentId(((string)reader.Value!).Split(","));

                // Moves from the property name onto its value so Deserialize starts at the config
                // object; a repeated key overwrites the earlier entry.
                reader.Read();

                result[id] = serializer.Deserialize<LightConfig>(reader);
            }
        }

        return result;
    }
}
