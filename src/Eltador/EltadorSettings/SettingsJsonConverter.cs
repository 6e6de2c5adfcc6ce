using System.Text.Json;
using System.Text.Json.Serialization;

namespace Eltador.EltadorSettings;

/// <summary>
/// Writes a settings projection into System.Text.Json output in the settings file format of <see cref="SettingsSerializer"/>
/// (its owned values), and reads it back with every value read as owned.
/// </summary>
public sealed class SettingsJsonConverter(SettingsSerializer settingsSerializer) : JsonConverter<SettingsProjection>
{
    public override SettingsProjection Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var document = JsonDocument.ParseValue(ref reader);
        SettingsData settingsData = settingsSerializer.Deserialize(document.RootElement.GetRawText());
        return new SettingsProjection { SettingsData = settingsData, OwnedValues = settingsData.AllData.Keys.ToHashSet() };
    }

    public override void Write(Utf8JsonWriter writer, SettingsProjection value, JsonSerializerOptions options)
    {
        writer.WriteRawValue(settingsSerializer.Serialize(value));
    }
}
