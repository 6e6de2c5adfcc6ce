/*
 * Converts embedded collaboration data to and from JSON objects that hold a Name and a Payload
 * property. For issue data, Deserialize first runs sanitize steps on the raw payload: unique
 * external GUIDs, a default author, and moving an old image key. It then reads the state list and
 * uses it to turn each issue's integer state id back into a state instance. Serialize writes
 * states as bare ids when they are property values and as full objects elsewhere. Resource data
 * uses plain Json.NET conversion without the custom converters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eltador.EltadorSettings;
using Eltador.EltadorSettings.Setting;
using Eltador.SiteContext;
using Eltador.SiteContext.DataTypes;
using GlmSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Eltador.ViewModels.Collaboration
{
    public class CollaborationIssuesSerializer : IEmbeddedDataSerializer<EmbeddedIssuesData>, IEmbeddedDataSerializer<CollaborationResourceData>
    {
        private const string NameProperty = "Name";
        private const string PayloadProperty = "Payload";

        /// <summary>
        /// Holds the shared vec3, quat and SKColor converters. Each call builds its own
        /// JsonSerializer from these settings, so the per-call StateConverter never carries over
        /// into later calls.
        /// </summary>
        private readonly JsonSerializerSettings _globalSettings;
        private readonly string _defaultAuthor;
        private readonly List<Action<JObject>> _sanitizeActions;

        public CollaborationIssuesSerializer()
        {
            _globalSettings = new JsonSerializerSettings();
            _globalSettings.Converters.Add(new Vector3Converter());
            _globalSettings.Converters.Add(new QuaternionConverter());
            _globalSettings.Converters.Add(new SKColorConverter());

            _defaultAuthor = new CollaborationUsername().DefaultValue;
            // Deserialize runs these on the payload in this order, before any typed conversion.
            _sanitizeActions = new List<Action<JObject >> {VerifyExternalGuid, SetCreationAuthor, MigrateViewPortImage};
        }

        private static JArray GetIssues(JObject collaborationIssuesData)
        {
            // Value<JArray> gives null when Issues is absent, so the sanitize steps then loop over
            // an empty array and do nothing.
            return collaborationIssuesData.Value<JArray>("Issues") ?? new JArray();
        }

        private void VerifyExternalGuid(JObject collaborationIssuesData)
        {
            var externalGuids = new HashSet<Guid>();
            foreach (var issue in GetIssues(collaborationIssuesData))
            {
                var externalGuid = issue.SelectToken("ExternalGuid")?.ToObject<Guid>() ?? Guid.Empty;
                // Empty and repeated GUIDs get a new one, while the first holder of a value keeps
                // it. For example, issues with G, G and an empty GUID end up as G, new1, new2.
                if (externalGuid == Guid.Empty || !externalGuids.Add(externalGuid))
                {
                    issue["ExternalGuid"] = Guid.NewGuid();
                }
            }
        }

        private void SetCreationAuthor(JObject collaborationIssuesData)
        {
            foreach (var issue in GetIssues(collaborationIssuesData))
            {
                var issueAuthor = issue.SelectToken("Author")?.ToObject<string>();
                // Missing, null or empty authors are replaced by the CollaborationUsername
                // setting's default value.
                if (string.IsNullOrEmpty(issueAuthor))
                {
                    issue["Author"] = _defaultAuthor;
                }
            }
        }

        private void MigrateViewPortImage(JObject collaborationIssuesData)
        {
            // Older payloads stored the image under ViewportImage. Its text is copied to Image,
            // overwriting any existing Image value, and the old key is removed.
            foreach (JObject issue in GetIssues(collaborationIssuesData))
            {
                var key = "ViewportImage";
                var viewportImage = issue.SelectToken(key);
                if (viewportImage != null)
                {
                    issue["Image"] = viewportImage.ToString();
                    issue.Remove(key);
                }
            }
        }

        /// <summary>
        /// The explicit interface passes no override, so the payload's own States are used.
        /// </summary>
        string IEmbeddedDataSerializer<EmbeddedIssuesData>.Serialize(EmbeddedData<EmbeddedIssuesData> data)
            => Serialize(data);

        public string Serialize(EmbeddedData<EmbeddedIssuesData> data, IEnumerable<CollaborationIssueState> statesOverride = null)
        {
            var name = new JProperty(NameProperty, data.Name);

            // The converter builds an id lookup with ToDictionary, which throws if two states
            // share an Id.
            var stateConverter = new StateConverter(statesOverride ?? data.Payload.States);
            var settings = JsonSerializer.Create(_globalSettings);
            settings.Converters.Add(stateConverter);
            var payload = new JProperty(PayloadProperty, JObject.FromObject(data.Payload, settings));

            var embeddedData = new JObject {name, payload};
            return embeddedData.ToString();
        }

        EmbeddedData<EmbeddedIssuesData> IEmbeddedDataSerializer<EmbeddedIssuesData>.Deserialize(string jsonSerializedData)
            => Deserialize(jsonSerializedData);

        public EmbeddedData<EmbeddedIssuesData> Deserialize(
            string jsonSerializedData, IEnumerable<CollaborationIssueState> statesOverride = null)
        {
            var embeddedData = JObject.Parse(jsonSerializedData);
            // Sanitizing edits this JObject in place, so the typed reads below see the corrected
            // values.
            var payloadToken = (JObject) embeddedData.SelectToken(PayloadProperty);

            foreach (var action in _sanitizeActions)
                action.Invoke(payloadToken);

            var settings = JsonSerializer.Create(_globalSettings);
            // States are read without the state converter, because the converter needs this list
            // first. With no override and no States array, the list is empty and every integer
            // state in the issues becomes Unknown.
            var states = statesOverride ?? payloadToken.Value<JArray>("States")?.ToObject<CollaborationIssueState[]>(settings) ?? Array.Empty<CollaborationIssueState>();
            settings.Converters.Add(new StateConverter(states));

            // The state converter in settings turns each issue's integer state id into an instance
            // from states.
            var issues = payloadToken.Value<JArray>("Issues")?.ToObject<DeserializedIssue[]>(settings)
                         ?? Array.Empty<DeserializedIssue>();
            foreach (var issue in issues)
                issue.MarkAsFullyConstructed();

            int maxId = payloadToken.Value<int>("MaxId");
            return new EmbeddedData<EmbeddedIssuesData>(
                embeddedData.Value<string>(NameProperty), new EmbeddedIssuesData(issues, maxId, states));
        }

        /// <summary>
        /// Reads only the top-level Name, without sanitizing or converting the payload.
        /// </summary>
        public string ExtractEmbeddedName(string jsonSerializedData)
        {
            return JObject.Parse(jsonSerializedData).Value<string>(NameProperty);
        }

        /// <summary>
        /// Resource data uses default Json.NET conversion, without _globalSettings or the state
        /// converter.
        /// </summary>
        string IEmbeddedDataSerializer<CollaborationResourceData>.Serialize(EmbeddedData<CollaborationResourceData> data)
        {
            var name = new JProperty(NameProperty, data.Name);
            var payload = new JProperty(PayloadProperty, JObject.FromObject(data.Payload));

            var embeddedData = new JObject {name, payload};
            return embeddedData.ToString();
        }

        EmbeddedData<CollaborationResourceData> IEmbeddedDataSerializer<CollaborationResourceData>.Deserialize(string jsonSerializedData)
        {
            var embeddedData = JObject.Parse(jsonSerializedData);
            var payload = embeddedData.SelectToken(PayloadProperty).ToObject<CollaborationResourceData>();
            return new EmbeddedData<CollaborationResourceData>(embeddedData.Value<string>(NameProperty), payload);
        }

        private class Vector3Converter : FloatArrayConverter<vec3>
        {
            protected override vec3 CreateT(float[] values)
            {
                return new vec3(values[0], values[1], values[2]);
            }
        }

        private class QuaternionConverter : FloatArrayConverter<quat>
        {
            protected override quat CreateT(float[] values)
            {
                return new(values[0], values[1], values[2], values[3]);
            }
        }

        /// <summary>
        /// Reads a JSON number array into a nullable struct. The array length comes from how many
        /// components default(T) enumerates.
        /// </summary>
        private abstract class FloatArrayConverter<T> : JsonConverter<T?> where T : struct, IEnumerable<float>
        {
            protected abstract T CreateT(float[] values);

            public override T? ReadJson(JsonReader reader, Type objectType, T? existingValue, bool hasExistingValue,
                JsonSerializer serializer)
            {
                switch (reader.TokenType)
                {
                    case JsonToken.StartArray:
                        // One ReadAsDouble runs per component of default(T), so vec3 reads three
                        // numbers and quat reads four. The following Read then moves past
                        // EndArray.
                        var values = default(T).Select(_ => (float) reader.ReadAsDouble()!).ToArray();
                        reader.Read();
                        return CreateT(values);
                    case JsonToken.Null:
                        return null;
                    default:
                        throw new InvalidOperationException();
                }
            }

            /// <summary>
            /// With CanWrite false, Json.NET writes these types with its default handling, so
            /// WriteJson is never called.
            /// </summary>
            public override bool CanWrite => false;

            public override void WriteJson(JsonWriter writer, T? value, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }

        private class StateConverter : JsonConverter<CollaborationIssueState>
        {
            private readonly Dictionary<int, CollaborationIssueState> _states;
            private readonly JsonSerializer _serializer;

            public StateConverter(IEnumerable<CollaborationIssueState> states)
            {
                _states = states.ToDictionary(s => s.Id);
                // This private serializer has no StateConverter, so reading or writing a whole
                // state object does not come back into this converter.
                _serializer = new JsonSerializer();
                _serializer.Converters.Add(new SKColorConverter());
            }

            public override CollaborationIssueState ReadJson(JsonReader reader, Type objectType,
                CollaborationIssueState existingValue,
                bool hasExistingValue, JsonSerializer serializer)
            {
                // Integer tokens are ids looked up in the supplied list, and an unlisted id such
                // as 7 yields Unknown. Any other token is read as a full state object.
                if (reader.TokenType == JsonToken.Integer)
                    return _states.TryGetValue(Convert.ToInt32(reader.Value), out var value) ? value : CollaborationIssueState.Unknown;

                return JToken.ReadFrom(reader).ToObject<CollaborationIssueState>(_serializer);
            }

            public override void WriteJson(JsonWriter writer, CollaborationIssueState value, JsonSerializer serializer)
            {
                // WriteState.Property means a property name was just written. A state used as a
                // property value, such as an issue's state, therefore becomes its bare Id, while
                // array items such as the States list are written as full objects.
                if (writer.WriteState == WriteState.Property)
                {
                    writer.WriteValue(value.Id);
                    return;
                }

                JToken.FromObject(value, _serializer).WriteTo(writer);
            }
        }
    }
}
