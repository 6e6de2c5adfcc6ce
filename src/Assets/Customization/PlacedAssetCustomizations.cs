using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using Eltador.FileFormats.AssetFormat;

namespace Eltador.ViewModels.Assets.Customization;

/// <summary>
/// Customizations associated with a <see cref="PlacedAssetViewModel" />.
/// </summary>
public readonly struct PlacedAssetCustomizations : IEquatable<PlacedAssetCustomizations>
{
    /// <summary>
    /// Created lazily from SubmeshMaterials. It is null for default instances, so those compare
    /// equal to each other.
    /// </summary>
    private readonly Lazy<string> _serialized;
    private readonly ImmutableDictionary<(short MeshIndex, short SubmeshIndex), IMaterialCustomizationData> _submeshMaterials;

    /// <summary>
    /// All customizations as serialized kv-Pairs of <see cref="_submeshMaterials"/> with key = (MeshIndex, SubmeshIndex), value = <see cref="IMaterialCustomizationData"/>.<br/>
    /// A null value represents "not initialized" - Access for this value is therefore allowed and intended.
    /// </summary>
    public string Serialized => _serialized?.Value;

    /// <summary>
    /// Written as the first byte. Deserialize rejects any other value, so a change to the layout
    /// needs a new number.
    /// </summary>
    const int Version = 1;

    /// <summary>
    /// Dictionary with all available customization properties for submeshes.
    /// This property is not serialized but indirectly used to set the <see cref="_serialized"/> value.
    /// </summary>
    public ImmutableDictionary<(short MeshIndex, short SubmeshIndex), IMaterialCustomizationData> SubmeshMaterials
    {
        get => _submeshMaterials ?? ImmutableDictionary<(short MeshIndex, short SubmeshIndex), IMaterialCustomizationData>.Empty;
        init
        {
            _submeshMaterials = value;
            // An empty dictionary serializes to null, so it equals the default instance.
            _serialized = new(Serialize);
        }
    }

    /// <summary>
    /// Ctor for a default customization struct containing no meaningful Dictionaries or values.
    /// </summary>
    public PlacedAssetCustomizations()
    {
        _serialized = null;
        _submeshMaterials = null;
    }

    /// <summary>
    /// Ctor for non serialized values.
    /// </summary>
    /// <param name="submeshMaterials">KV-Pairs containing mesh and submesh indexes and customization data ( <seealso cref="IMaterialCustomizationData"/> ) that need to be serialized.</param>
    public PlacedAssetCustomizations(Dictionary<(short MeshIndex, short SubmeshIndex), IMaterialCustomizationData> submeshMaterials)
    {
        _serialized = null;
        _submeshMaterials = null;
        SubmeshMaterials = submeshMaterials.ToImmutableDictionary();
    }

    /// <summary>
    /// Ctor for non serialized value. See <see cref="PlacedAssetCustomizations(Dictionary{ValueTuple{short, short}, IMaterialCustomizationData})"/> for greater detail.
    /// </summary>
    public PlacedAssetCustomizations(IReadOnlyDictionary<(short MeshIndex, short SubmeshIndex), IMaterialCustomizationData> submeshMaterials)
    {
        _serialized = null;
        _submeshMaterials = null;
        SubmeshMaterials = submeshMaterials.ToImmutableDictionary();
    }

    public bool Equals(PlacedAssetCustomizations other)
    {
        // Equality compares the Base64 text. Dictionary enumeration order affects that text, so
        // equal contents are not guaranteed to compare equal.
        return Serialized == other.Serialized;
    }

    public override bool Equals(object obj)
    {
        if (obj is PlacedAssetCustomizations struct_opt) return Equals(struct_opt);
        return false;
    }

    public override int GetHashCode()
    {
        return Serialized?.GetHashCode() ?? 0;
    }

    private string Serialize() => Serialize(this);

    private static ImmutableArray<PropertyInfo> DataMemberArray(Type type)
    {
        if (type.GetCustomAttribute<DataContractAttribute>() == null) throw new ArgumentException("Type does not have a DataContract");
        // Order defaults to -1 when unset, and the order among equal values comes from
        // GetProperties. Set Order explicitly so the byte layout stays fixed.
        return type
            .GetProperties()
            .Where(p => p.GetCustomAttribute<DataMemberAttribute>() != null)
            .OrderBy(p => p.GetCustomAttribute<DataMemberAttribute>().Order)
            .ToImmutableArray();
    }

    /// <summary>
    /// Deserializes a previously serialized <see cref="PlacedAssetCustomizations"/>.
    /// </summary>
    /// <exception cref="NotSupportedException">Thrown in the event of an unsupported version.</exception>
    public static PlacedAssetCustomizations? Deserialize(string source)
    {
        // Returns a default instance rather than null.
        if (string.IsNullOrEmpty(source)) return default;
        // Record layout: byte version, int32 count, then per entry int16 mesh, int16 submesh, byte
        // type, int32 length and payload. Example: one AlternativeMaterial uses 1+4+2+2+1+4+2 = 16
        // bytes.
        using var reader = new BinaryReader(new MemoryStream(Convert.FromBase64String(source)));

        byte version = reader.ReadByte();
        if (version != Version) throw new NotSupportedException($"{nameof(PlacedAssetCustomizations)} version {version} unsupported.");

        var count = reader.ReadInt32();
        var dictionary = new Dictionary<(short MeshIndex, short SubmeshIndex), IMaterialCustomizationData>(count);

        for (int i = 0; i < count; i++)
        {
            short meshIndex = reader.ReadInt16();
            short submeshIndex = reader.ReadInt16();

            var customizationType = (AssetMaterialCustomizationType)reader.ReadByte();
            int dataLength = reader.ReadInt32();
            // Unknown customization types are skipped using their stored length, so newer data can
            // still be read.
            if (!CustomizationDataTypes.TryGetValue(customizationType, out var dataType))
            {
                reader.BaseStream.Seek(dataLength, SeekOrigin.Current);
                continue;
            }
            long t0 = reader.BaseStream.Position;

            var data = (IMaterialCustomizationData)Activator.CreateInstance(dataType.Type);
            foreach (var property in dataType.DataMembers)
            {
                property.SetValue(data, Type.GetTypeCode(property.PropertyType) switch
                {
                    TypeCode.Int16 => reader.ReadInt16(),
                    TypeCode.Int32 => reader.ReadInt32(),
                    TypeCode.Single => reader.ReadSingle(),
                    TypeCode.String => reader.ReadString(),
                    _ => throw new NotImplementedException()
                });
            }
            // A payload shorter than its stated length is an error. Unread trailing bytes are
            // skipped, so fields may be appended.
            long nAdvance = reader.BaseStream.Position - t0 - dataLength;
            if (nAdvance > 0)
            {
                throw new InvalidDataException($"Read {nAdvance} too many bytes when deserialising {dataType.Type.Name}.");
            }
            else if (nAdvance < 0)
            {
                reader.BaseStream.Seek(-nAdvance, SeekOrigin.Current);
            }

            dictionary[(meshIndex, submeshIndex)] = data;
        }
        return new PlacedAssetCustomizations(dictionary);
    }

    private static string Serialize(PlacedAssetCustomizations customizations)
    {
        if (customizations.SubmeshMaterials.IsEmpty) return null;
        using var buffer = new MemoryStream();
        using var writer = new BinaryWriter(buffer, Encoding.UTF8, true);

        writer.Write((byte)Version);

        writer.Write(customizations.SubmeshMaterials.Count);

        foreach (var kvp in customizations.SubmeshMaterials)
        {
            writer.Write(kvp.Key.MeshIndex);
            writer.Write(kvp.Key.SubmeshIndex);

            // Throws if a value type lacks exactly one MaterialCustomizationDataAttribute.
            var customizationType = kvp.Value.GetType().GetCustomAttributes<MaterialCustomizationDataAttribute>().Single().CustomizationType;

            writer.Write((byte)customizationType);
            var dataSerialized = SerializeMaterialCustomizationData(kvp.Value, customizationType);

            // The length prefix lets readers skip or pad over payloads they do not understand.
            writer.Write(dataSerialized.Length);
            writer.Write(dataSerialized);
        }

        return Convert.ToBase64String(buffer.ToArray());
    }

    private static byte[] SerializeMaterialCustomizationData(IMaterialCustomizationData data, AssetMaterialCustomizationType customizationType)
    {
        using var buffer = new MemoryStream();
        using var writer = new BinaryWriter(buffer, Encoding.UTF8, true);

        // Types that are not exported are missing from the static map and get added here. This
        // write to the shared Dictionary is not synchronized.
        if (!CustomizationDataTypes.TryGetValue(customizationType, out var dataType))
        {
            // we have to serialize the type directly from it + cache it
            dataType = (data.GetType(), DataMemberArray(data.GetType()));
            CustomizationDataTypes.Add(customizationType, dataType);
        }

        foreach (var property in dataType.DataMembers)
        {
            object value = property.GetValue(data);
            var typeCode = Type.GetTypeCode(property.PropertyType);
            switch (typeCode)
            {
                case TypeCode.Int16: writer.Write((Int16)value); break;
                case TypeCode.Int32: writer.Write((Int32)value); break;
                case TypeCode.Single: writer.Write((Single)value); break;
                // BinaryWriter writes the string with a 7-bit encoded length prefix in UTF-8,
                // which ReadString expects.
                case TypeCode.String: writer.Write((string)value); break;
                case TypeCode.Object: throw new NotSupportedException("Only integral types may be serialized");
                default: throw new NotImplementedException();
            }
        }
        return buffer.ToArray();
    }

    /// <summary>
    /// A dictionary containing all known and supported customization types.
    /// Materialcustomization data is annotated with <see cref="MaterialCustomizationDataAttribute"/> to be automatically picked up by Reflection.<br/>
    /// <br/>
    /// Each entry holds the type and its properties annotated with <see cref="DataMemberAttribute"/>, ordered by <see cref="DataMemberAttribute.Order"/>.
    /// The types must carry a <see cref="DataContractAttribute"/> for the (de)serialization of this struct.<br/>
    /// </summary>
    internal static readonly Dictionary<AssetMaterialCustomizationType, (Type Type, ImmutableArray<PropertyInfo> DataMembers)> CustomizationDataTypes = typeof(PlacedAssetCustomizations)
        .Assembly.ExportedTypes
        .Where(t => !t.IsInterface && !t.IsAbstract && typeof(IMaterialCustomizationData).IsAssignableFrom(t))
        .Where(x => x.GetCustomAttribute<MaterialCustomizationDataAttribute>() != null)
        .ToDictionary(t => t.GetCustomAttribute<MaterialCustomizationDataAttribute>().CustomizationType, t => (t, DataMemberArray(t)));

    /// <summary>
    /// Two default instances compare equal, because both serialize to null.
    /// </summary>
    public static bool operator ==(PlacedAssetCustomizations left, PlacedAssetCustomizations right) => left.Equals(right);

    public static bool operator !=(PlacedAssetCustomizations left, PlacedAssetCustomizations right) => !(left == right);
}
