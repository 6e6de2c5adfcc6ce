// Replacement for the third-party library glTFLoader (not served): reads the JSON part of a glTF or GLB file into the glTF schema classes the code uses.
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace glTFLoader
{
    /// <summary>Loads glTF models (.gltf JSON or binary .glb).</summary>
    public static class Interface
    {
        private const uint GlbMagic = 0x46546C67; // "glTF"
        private const uint JsonChunkType = 0x4E4F534A; // "JSON"

        private static readonly JsonSerializerOptions Options = new()
        {
            PropertyNameCaseInsensitive = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
        };

        public static Schema.Gltf LoadModel(string filePath)
        {
            using var stream = File.OpenRead(filePath);
            return LoadModel(stream);
        }

        /// <summary>Reads a model from a stream holding either a GLB container or glTF JSON text.</summary>
        public static Schema.Gltf LoadModel(Stream stream)
        {
            if (stream is null) throw new ArgumentNullException(nameof(stream));
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            var bytes = memory.ToArray();
            var json = IsGlb(bytes) ? ReadGlbJson(bytes) : Encoding.UTF8.GetString(bytes);
            return JsonSerializer.Deserialize<Schema.Gltf>(json, Options)
                   ?? throw new InvalidDataException("The glTF JSON is empty.");
        }

        private static bool IsGlb(byte[] bytes) => bytes.Length >= 12 && BitConverter.ToUInt32(bytes, 0) == GlbMagic;

        private static string ReadGlbJson(byte[] bytes)
        {
            var version = BitConverter.ToUInt32(bytes, 4);
            if (version != 2) throw new NotSupportedException($"GLB version {version} is not supported.");
            var length = BitConverter.ToUInt32(bytes, 8);
            if (length > bytes.Length || bytes.Length < 20) throw new InvalidDataException("The GLB file is truncated.");
            var chunkLength = BitConverter.ToUInt32(bytes, 12);
            var chunkType = BitConverter.ToUInt32(bytes, 16);
            if (chunkType != JsonChunkType || 20 + chunkLength > length)
                throw new InvalidDataException("The GLB file does not start with a JSON chunk.");
            return Encoding.UTF8.GetString(bytes, 20, (int)chunkLength).TrimEnd(' ', '\0');
        }
    }
}

namespace glTFLoader.Schema
{
    /// <summary>
    /// Only asset, buffers, buffer views, accessors and meshes are read; glTFLoader's other schema
    /// members, such as nodes, scenes and materials, are missing, and an absent array comes back
    /// empty here, where glTFLoader leaves it null.
    /// </summary>
    public class Gltf
    {
        public Asset? Asset { get; set; }
        public Buffer[] Buffers { get; set; } = Array.Empty<Buffer>();
        public BufferView[] BufferViews { get; set; } = Array.Empty<BufferView>();
        public Accessor[] Accessors { get; set; } = Array.Empty<Accessor>();
        public Mesh[] Meshes { get; set; } = Array.Empty<Mesh>();
    }

    public class Asset
    {
        public string? Version { get; set; }
        public string? Generator { get; set; }
    }

    public class Buffer
    {
        public int ByteLength { get; set; }
        public string? Uri { get; set; }
    }

    public class BufferView
    {
        public int Buffer { get; set; }
        public int ByteOffset { get; set; }
        public int ByteLength { get; set; }
        public int? ByteStride { get; set; }
        public int? Target { get; set; }
    }

    public class Accessor
    {
        public int? BufferView { get; set; }
        public int ByteOffset { get; set; }
        /// <summary>
        /// Component type, accessor type and primitive mode are plain numbers and strings in this
        /// stub, where glTFLoader uses enums.
        /// </summary>
        public int ComponentType { get; set; }
        public int Count { get; set; }
        public string? Type { get; set; }
        public bool Normalized { get; set; }
    }

    public class Mesh
    {
        public string? Name { get; set; }
        public MeshPrimitive[] Primitives { get; set; } = Array.Empty<MeshPrimitive>();
    }

    public class MeshPrimitive
    {
        public Dictionary<string, int> Attributes { get; set; } = new();
        public int? Indices { get; set; }
        public int? Material { get; set; }
        public int Mode { get; set; } = 4;
    }
}
