/*
 * Converts an EmbeddedData<LightPreset> to and from a JSON object with two properties: the name
 * under "Name" and the Newtonsoft-serialized preset under "LightPreset". Serialize turns the
 * payload into text, parses that text back into a JObject and nests it beside the name.
 * Deserialize reverses the steps. ExtractEmbeddedName runs a full deserialization, including the
 * payload, just to read the name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Eltador.ViewModels.LightManagement;

/// <summary>
/// Serializes embedded light data.
/// Expected JSON format:
/// {
///     "Name": &lt;name&gt;,
///     "LightPreset": &lt;light preset data in JSON&gt;
/// }
/// </summary>
public sealed class EmbeddedLightPresetsSerializer : IEmbeddedDataSerializer<LightPreset>
{
    /// <summary>
    /// The key is "Name", the same as the EmbeddedData property it mirrors.
    /// </summary>
    private const string Name = nameof(EmbeddedData<LightPreset>.Name);

    private const string LightPreset = nameof(LightPreset);

    public string Serialize(EmbeddedData<LightPreset> data)
    {
        return SerializeToJsonObject(data).ToString();
    }

    public EmbeddedData<LightPreset> Deserialize(string jsonSerializedData)
    {
        var jEmbeddedLightPresetsData = JObject.Parse(jsonSerializedData);
        return DeserializeJsonObject(jEmbeddedLightPresetsData);
    }

    public string ExtractEmbeddedName(string jsonSerializedData)
    {
        var data = Deserialize(jsonSerializedData);
        return data.Name;
    }

    private static JObject SerializeToJsonObject(EmbeddedData<LightPreset> data)
    {
        var jData = SerializeJson(data.Payload);

        var nameProperty = new JProperty(Name, data.Name);
        // The payload is reparsed so that it nests as a JSON object rather than as an escaped
        // string.
        var lightPresetProperty = new JProperty(LightPreset, JObject.Parse(jData));
        var embeddedDataObject = new JObject(nameProperty, lightPresetProperty);

        return embeddedDataObject;
    }

    private static EmbeddedData<LightPreset> DeserializeJsonObject(JObject jEmbeddedLightPreset)
    {
        // Both keys must be present, with exact case, or the whole input is rejected with a
        // JsonSerializationException.
        if (jEmbeddedLightPreset.TryGetValue(Name, out var jName) == false || jEmbeddedLightPreset.TryGetValue(LightPreset, out var jLightPresetData) == false)
        {
            throw new JsonSerializationException("Invalid JSON format");
        }

        var name = jName.Value<string>()!;

        // The nested object is written back to text so that JsonConvert can map it onto
        // LightPreset.
        var data = DeserializeJson(jLightPresetData.ToString());

        return new EmbeddedData<LightPreset>(name, data);
    }

    private static string SerializeJson(LightPreset data)
    {
        return JsonConvert.SerializeObject(data);
    }

    private static LightPreset DeserializeJson(string data)
    {
        return JsonConvert.DeserializeObject<LightPreset>(data)!;
    }
}
