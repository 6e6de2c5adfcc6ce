// Replacement for the maker's library Eltador.FileFormats.AssetFormat: the asset definition (variants, meshes, buffer views, materials, customizations).
using System;
using System.Collections.Generic;
using System.IO;
using GlmSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Eltador.FileFormats.AssetFormat
{
    /// <summary>The element type of a buffer view.</summary>
    public enum BufferContentType
    {
        ShortElementArray = 0,
        IntElementArray = 1,
        FloatArray = 2,
        Vec2Array = 3,
        Vec3Array = 4,
        Vec4Array = 5,
    }

    /// <summary>A typed slice of one of the package's binary buffers.</summary>
    public class BufferView
    {
        public int Buffer { get; set; }

        public int ByteOffset { get; set; }

        public int ByteLength { get; set; }

        public BufferContentType Type { get; set; }

        public int ElementSize => Type switch
        {
            BufferContentType.ShortElementArray => sizeof(short),
            BufferContentType.IntElementArray or BufferContentType.FloatArray => sizeof(int),
            BufferContentType.Vec2Array => 2 * sizeof(float),
            BufferContentType.Vec3Array => 3 * sizeof(float),
            _ => 4 * sizeof(float),
        };
    }

    /// <summary>A 4x4 transformation, 16 values column by column (GlmSharp order).</summary>
    public class AssetTransformation
    {
        public float[] Values { get; set; } = mat4.Identity.Values1D;

        public mat4 ToMat4() => Values is { Length: 16 } ? new mat4(Values) : mat4.Identity;
    }

    /// <summary>What a partial material customization lets the user change.</summary>
    public enum AssetMaterialProperty
    {
        Albedo = 0,
        Roughness = 1,
        Metallic = 2,
    }

    /// <summary>The kinds of material customization placed assets store (serialized as one byte).</summary>
    public enum AssetMaterialCustomizationType : byte
    {
        PartialMaterial = 1,
        AlternativeMaterial = 2,
    }

    /// <summary>How the material of a submesh can be customized.</summary>
    [JsonConverter(typeof(AssetMaterialCustomizationJsonConverter))]
    public abstract class AssetMaterialCustomization
    {
    }

    /// <summary>Single properties of the submesh material can be changed.</summary>
    public class PartialAssetMaterialCustomization : AssetMaterialCustomization
    {
        public AssetMaterialProperty[] CustomizableProperties { get; set; } = Array.Empty<AssetMaterialProperty>();
    }

    /// <summary>The submesh material can be replaced by one of the listed package materials.</summary>
    public class SelectiveAssetMaterialCustomization : AssetMaterialCustomization
    {
        public int[] AlternativeMaterialIndices { get; set; } = Array.Empty<int>();
    }

    /// <summary>Reads and writes customizations with a "Kind" field ("Partial" or "Selective").</summary>
    public sealed class AssetMaterialCustomizationJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => typeof(AssetMaterialCustomization).IsAssignableFrom(objectType);

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            var json = JObject.Load(reader);
            var kind = (string?)json["Kind"];
            return kind switch
            {
                "Partial" => new PartialAssetMaterialCustomization
                {
                    CustomizableProperties = json["CustomizableProperties"]?.ToObject<AssetMaterialProperty[]>(serializer) ?? Array.Empty<AssetMaterialProperty>(),
                },
                "Selective" => new SelectiveAssetMaterialCustomization
                {
                    AlternativeMaterialIndices = json["AlternativeMaterialIndices"]?.ToObject<int[]>(serializer) ?? Array.Empty<int>(),
                },
                _ => throw new InvalidDataException($"Unknown material customization kind '{kind}'."),
            };
        }

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            var json = value switch
            {
                PartialAssetMaterialCustomization partial => new JObject
                {
                    ["Kind"] = "Partial",
                    ["CustomizableProperties"] = JArray.FromObject(partial.CustomizableProperties, serializer),
                },
                SelectiveAssetMaterialCustomization selective => new JObject
                {
                    ["Kind"] = "Selective",
                    ["AlternativeMaterialIndices"] = JArray.FromObject(selective.AlternativeMaterialIndices),
                },
                _ => null,
            };
            if (json is null)
            {
                writer.WriteNull();
            }
            else
            {
                json.WriteTo(writer);
            }
        }
    }

    public class AssetSubMesh
    {
        public int VerticesBufferViewIndex { get; set; }

        public int? NormalsBufferViewIndex { get; set; }

        public int? TextureCoordinatesBufferViewIndex { get; set; }

        public int? VertexColorsBufferViewIndex { get; set; }

        public int IndicesBufferViewIndex { get; set; }

        /// <summary>Index into <see cref="Asset.Materials"/>.</summary>
        public int MaterialIndex { get; set; }

        public AssetMaterialCustomization? MaterialCustomization { get; set; }
    }

    public class AssetMesh
    {
        public AssetTransformation Transformation { get; set; } = new();

        public AssetSubMesh[] SubMeshes { get; set; } = Array.Empty<AssetSubMesh>();

        /// <summary>The levels of detail this mesh is shown at.</summary>
        public int[] LodLevels { get; set; } = Array.Empty<int>();
    }

    /// <summary>A simple mesh standing in for the asset (placeholder and physics shape).</summary>
    public class AssetPlaceholderMesh
    {
        public int VerticesBufferViewIndex { get; set; }

        public int IndicesBufferViewIndex { get; set; }
    }

    public class AssetVariant
    {
        public Guid Id { get; set; }

        public string Name { get; set; } = string.Empty;

        public AssetTransformation Transformation { get; set; } = new();

        public AssetMesh[] Meshes { get; set; } = Array.Empty<AssetMesh>();

        public AssetPlaceholderMesh? PlaceholderMesh { get; set; }
    }

    /// <summary>The definition of an asset: its variants, the buffer views of its geometry and its material names.</summary>
    public class Asset
    {
        public AssetVariant[] Variants { get; set; } = Array.Empty<AssetVariant>();

        public BufferView[] BufferViews { get; set; } = Array.Empty<BufferView>();

        /// <summary>The file names of the package's material packages, by material index.</summary>
        public string[] Materials { get; set; } = Array.Empty<string>();

        /// <summary>The file names of the package's binary buffers, by buffer index.</summary>
        public string[] Buffers { get; set; } = Array.Empty<string>();
    }

    /// <summary>One submesh of one variant.</summary>
    public readonly record struct VariantSubmeshId(Guid VariantId, int MeshIndex, int SubmeshIndex);

    /// <summary>Reads and writes asset definitions as JSON.</summary>
    public static class AssetFormatSerializer
    {
        public static Asset Deserialize(Stream stream)
        {
            using var reader = new StreamReader(stream, leaveOpen: true);
            try
            {
                return JsonConvert.DeserializeObject<Asset>(reader.ReadToEnd())
                       ?? throw new InvalidDataException("The asset definition is empty.");
            }
            catch (JsonException e)
            {
                throw new InvalidDataException("The asset definition is unreadable.", e);
            }
        }

        public static void Serialize(Asset asset, Stream stream)
        {
            using var writer = new StreamWriter(stream, leaveOpen: true);
            writer.Write(JsonConvert.SerializeObject(asset, Formatting.Indented));
        }
    }
}
