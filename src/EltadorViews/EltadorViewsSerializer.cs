/*
 * Converts view data to indented JSON and back with Newtonsoft.Json. Writing uses the default
 * serializer. Reading adds a converter for every abstract type that implements IVersionableData:
 * it reads the TypeName and Version fields and asks the resolver for the concrete type to build.
 */
using System;
using System.Runtime.Serialization;

using Eltador.BasicTypes;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Eltador.ViewModels.EltadorViews;

public class EltadorViewsSerializer : IEltadorViewsSerializer
{
    private readonly ITypeNameResolver _typeNameResolver;

    public EltadorViewsSerializer(ITypeNameResolver typeNameResolver)
    {
        _typeNameResolver = typeNameResolver;
    }

    public string Serialize(EltadorViewData viewData)
    {
        return JsonConvert.SerializeObject(viewData, Newtonsoft.Json.Formatting.Indented);
    }

    public EltadorViewData Deserialize(string data)
    {
        var versionableConverter = new VersionableConverter(_typeNameResolver);
        return JsonConvert.DeserializeObject<EltadorViewData>(data, versionableConverter);
    }

    private class VersionableConverter : JsonConverter
    {
        private readonly ITypeNameResolver _typeNameResolver;

        public VersionableConverter(ITypeNameResolver typeNameResolver)
        {
            _typeNameResolver = typeNameResolver;
        }

        /// <summary>
        /// Writing is left to the default serializer, so the JSON holds the concrete object's
        /// public properties, such as TypeName and Version on FavoriteState, which ReadJson later
        /// reads back.
        /// </summary>
        public override bool CanWrite => false;

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JObject obj = JObject.Load(reader);
            string typeName = obj["TypeName"].ToObject<string>();
            int version = obj["Version"].ToObject<int>();
            // Loading the JObject has already consumed the original reader, so a fresh reader over
            // the loaded object is deserialized again as the resolved type. As long as that type
            // is not abstract, CanConvert rejects it and the nested call does not come back into
            // this converter.
            JsonReader copyReader = obj.CreateReader();
            if (_typeNameResolver.TryResolve(objectType, typeName, version, out Type type))
            {
                return serializer.Deserialize(copyReader, type);
            }
            throw new SerializationException($"Can't deserialize {typeName} version {version}");
        }

        public override bool CanConvert(Type objectType)
        {
            if (objectType.IsAbstract && typeof(IVersionableData).IsAssignableFrom(objectType))
            {
                return true;
            }
            return false;
        }
    }
}
