/*
 * Turns an embedded view entry into a JSON envelope and back, and hands the view body to
 * IEltadorViewsSerializer. The body is serialized to a string, parsed again into a JObject and
 * nested, so the stored text is one JSON document rather than a string inside a string.
 */
using Newtonsoft.Json.Linq;

namespace Eltador.ViewModels.EltadorViews;

/// <summary>
/// Wraps a view as {"Name": ..., "EltadorView": {...}} so the name can be read without knowing the
/// view format.
/// </summary>
public class EmbeddedEltadorViewsSerializer : IEmbeddedDataSerializer<EltadorViewData>
{
    private const string Name = "Name";
    private const string EltadorView = "EltadorView";
    private readonly IEltadorViewsSerializer _eltadorViewsSerializer;

    public EmbeddedEltadorViewsSerializer(IEltadorViewsSerializer eltadorViewsSerializer)
    {
        _eltadorViewsSerializer = eltadorViewsSerializer;
    }

    public string Serialize(EmbeddedData<EltadorViewData> data)
    {
        return SerializeToJsonObject(data).ToString();
    }

    private JObject SerializeToJsonObject(EmbeddedData<EltadorViewData> data)
    {
        var serializedPayload = _eltadorViewsSerializer.Serialize(data.Payload);
        var jName = new JProperty(Name, data.Name);
        var jEltadorView = new JProperty(EltadorView, JObject.Parse(serializedPayload));
        return new JObject(jName,
                           jEltadorView);
    }

    public EmbeddedData<EltadorViewData> Deserialize(string jsonSerializedData)
    {
        return Deserialize(JObject.Parse(jsonSerializedData));
    }

    private EmbeddedData<EltadorViewData> Deserialize(JObject jEmbeddedEltadorView)
    {
        // The result of TryGetValue is ignored here, so the envelope is expected to hold both the
        // Name and EltadorView keys.
        jEmbeddedEltadorView.TryGetValue(Name, out var jName);
        var deserializedName = jName.Value<string>();
        jEmbeddedEltadorView.TryGetValue(EltadorView, out var jEltadorViewData);
        var jsonEltadorViewData = jEltadorViewData.ToString();
        var eltadorViewData = _eltadorViewsSerializer.Deserialize(jsonEltadorViewData);
        return new EmbeddedData<EltadorViewData>(deserializedName, eltadorViewData);
    }

    public string ExtractEmbeddedName(string jsonSerializedData)
    {
        // The whole view body is deserialized just to read the name, so a body whose types can't
        // be resolved makes this call fail too.
        return Deserialize(jsonSerializedData).Name;
    }
}
