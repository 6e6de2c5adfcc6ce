/*
 * Converts named settings payloads to and from JSON objects shaped as a Name property plus a
 * Settings object, handing the settings body to SettingsSerializer. Serialize and the public
 * Deserialize are meant as inverses. ExtractEmbeddedName runs a full deserialize only to read the
 * name.
 */
using Newtonsoft.Json.Linq;

namespace Eltador.EltadorSettings;

public class EmbeddedSettingSerializer(SettingsSerializer settingsSerializer) : IEmbeddedDataSerializer<SettingsData>
{
    private readonly SettingsSerializer _settingsSerializer = settingsSerializer;

    public string Serialize(EmbeddedData<SettingsData> embeddedSetting)
    {
        return SerializeToJsonObject(embeddedSetting).ToString();
    }

    public EmbeddedData<SettingsData> Deserialize(string jEmbeddedSettingString)
    {
        return Deserialize(JObject.Parse(jEmbeddedSettingString));
    }
    
    private JObject SerializeToJsonObject(EmbeddedData<SettingsData> embeddedSetting)
    {
        var settingsJson = _settingsSerializer.SerializeToJsonObject(embeddedSetting.Payload.AllData);

        var jName = new JProperty("Name", embeddedSetting.Name);
        // The settings JSON is written to a string and parsed again, so it can be nested as a
        // Newtonsoft JObject under the Settings property.
        var jSettings = new JProperty("Settings", JObject.Parse(settingsJson.ToJsonString()));
        return new JObject(jName, jSettings);
    }

    private EmbeddedSetting Deserialize(JObject jEmbeddedSetting)
    {
        // The TryGetValue results are not checked, so the input must contain both the Name and the
        // Settings properties.
        jEmbeddedSetting.TryGetValue("Name", out var jSettingsGuid);
        var guid = jSettingsGuid.Value<string>();

        jEmbeddedSetting.TryGetValue("Settings", out var jSettingsData);
        var settingsData = _settingsSerializer.Deserialize(jSettingsData.ToString());

        // The EmbeddedSetting built here is returned to public callers typed as
        // EmbeddedData<SettingsData>.
        return new EmbeddedSetting(guid, settingsData);
    }
    
    public string ExtractEmbeddedName(string jsonSerializedData)
    {
        var embeddedData = Deserialize(jsonSerializedData);
        return embeddedData.Name;
    }
}
