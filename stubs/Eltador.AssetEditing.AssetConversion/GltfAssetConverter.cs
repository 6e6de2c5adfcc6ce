// Replacement for the maker's library Eltador.AssetEditing (asset conversion, not served): reads a glTF 2.0 file (.gltf with .bin files or data URIs) into an asset package.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Eltador.FileFormats.AssetFormat;
using Eltador.FileFormats.AssetFormat.Serialization;
using Eltador.FileFormats.ExchangeableMaterials;
using GlmSharp;
using Newtonsoft.Json.Linq;

namespace Eltador.AssetEditing.AssetConversion;

/// <summary>
/// Converts the default scene of a glTF file into one variant: every mesh node becomes a mesh (or, with
/// <see cref="EltadorAssetConverterOptions.CollapseMeshes"/>, one mesh with a submesh per material), every glTF
/// material an exchangeable material package (base colour, opacity, roughness, metallic, base colour texture).
/// Nodes whose name ends with "_phys" form the collision model; they are never shown.
/// </summary>
public sealed class GltfAssetConverter : IEltadorAssetConverter
{
    private const string PhysicsSuffix = "_phys";

    private sealed class Primitive
    {
        public required vec3[] Positions { get; init; }
        public vec3[]? Normals { get; init; }
        public vec2[]? TextureCoordinates { get; init; }
        public required int[] Indices { get; init; }
        public int MaterialIndex { get; init; }
    }

    public AssetPackage ConvertToAsset(string gltfPath, EltadorAssetConverterOptions options)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(gltfPath)) ?? string.Empty;
        var root = JObject.Parse(File.ReadAllText(gltfPath));
        var reader = new GltfReader(root, directory);

        var buffer = new MemoryStream();
        var bufferViews = new List<BufferView>();
        int AddView<T>(T[] data, BufferContentType type) where T : struct
        {
            var bytes = MemoryMarshal.AsBytes(data.AsSpan());
            bufferViews.Add(new BufferView { Buffer = 0, ByteOffset = (int)buffer.Length, ByteLength = bytes.Length, Type = type });
            buffer.Write(bytes);
            return bufferViews.Count - 1;
        }

        // Materials: one package per glTF material, plus a default one for primitives without a material.
        var materialNames = new List<string>();
        var materialPackages = new List<byte[]>();
        var gltfMaterials = (root["materials"] as JArray) ?? new JArray();
        for (int i = 0; i < gltfMaterials.Count; i++)
        {
            var (name, package) = reader.CreateMaterialPackage((JObject)gltfMaterials[i], i, materialNames);
            materialNames.Add(name);
            materialPackages.Add(package);
        }
        int defaultMaterialIndex = -1;

        // Meshes of the default scene, with their world transformations.
        var visible = new List<(mat4 Transform, Primitive[] Primitives)>();
        var physics = new List<(mat4 Transform, Primitive[] Primitives)>();
        foreach (var (node, transform) in reader.EnumerateSceneNodes())
        {
            if (node["mesh"] is not JValue meshIndex)
            {
                continue;
            }

            var primitives = reader.ReadMesh((int)meshIndex);
            var isPhysics = ((string?)node["name"] ?? string.Empty).EndsWith(PhysicsSuffix, StringComparison.OrdinalIgnoreCase);
            (isPhysics ? physics : visible).Add((transform, primitives));
        }

        int ResolveMaterial(int index)
        {
            if (index >= 0)
            {
                return index;
            }

            if (defaultMaterialIndex < 0)
            {
                var (name, package) = reader.CreateMaterialPackage(new JObject(), -1, materialNames);
                materialNames.Add(name);
                materialPackages.Add(package);
                defaultMaterialIndex = materialNames.Count - 1;
            }

            return defaultMaterialIndex;
        }

        AssetSubMesh CreateSubMesh(Primitive primitive, mat4? transform)
        {
            var positions = transform is { } t ? primitive.Positions.Select(p => new vec3(t * new vec4(p, 1f))).ToArray() : primitive.Positions;
            var normals = primitive.Normals is { } n && transform is { } tn
                ? n.Select(v => new vec3(tn * new vec4(v, 0f)).NormalizedSafe).ToArray()
                : primitive.Normals;
            return new AssetSubMesh
            {
                VerticesBufferViewIndex = AddView(positions, BufferContentType.Vec3Array),
                NormalsBufferViewIndex = normals is null ? null : AddView(normals, BufferContentType.Vec3Array),
                TextureCoordinatesBufferViewIndex = primitive.TextureCoordinates is null ? null : AddView(primitive.TextureCoordinates, BufferContentType.Vec2Array),
                IndicesBufferViewIndex = AddView(primitive.Indices, BufferContentType.IntElementArray),
                MaterialIndex = ResolveMaterial(primitive.MaterialIndex),
            };
        }

        AssetMesh[] meshes;
        if (options.CollapseMeshes)
        {
            // One mesh; the primitives of one material are merged into one submesh in variant space.
            var subMeshes = visible
                .SelectMany(m => m.Primitives.Select(p => (m.Transform, Primitive: p)))
                .GroupBy(p => ResolveMaterial(p.Primitive.MaterialIndex))
                .Select(group => CreateSubMesh(Merge(group.Select(p => Transform(p.Primitive, p.Transform)), group.Key), null))
                .ToArray();
            meshes = subMeshes.Length == 0 ? Array.Empty<AssetMesh>() : new[] { new AssetMesh { SubMeshes = subMeshes } };
        }
        else
        {
            meshes = visible.Select(m => new AssetMesh
            {
                Transformation = new AssetTransformation { Values = m.Transform.Values1D },
                SubMeshes = m.Primitives.Select(p => CreateSubMesh(p, null)).ToArray(),
            }).ToArray();
        }

        // Collision model.
        AssetPlaceholderMesh? placeholderMesh = null;
        var collisionVertices = options.CollisionModelHandling switch
        {
            CollisionModelHandling.FromFile => physics.SelectMany(m => m.Primitives.Select(p => Transform(p, m.Transform))).ToArray(),
            CollisionModelHandling.FromBoundingBox => visible.Count == 0
                ? Array.Empty<Primitive>()
                : new[] { CreateBox(visible.SelectMany(m => m.Primitives.SelectMany(p => p.Positions.Select(v => new vec3(m.Transform * new vec4(v, 1f)))))) },
            _ => Array.Empty<Primitive>(),
        };
        if (collisionVertices.Length > 0)
        {
            var merged = Merge(collisionVertices, 0);
            placeholderMesh = new AssetPlaceholderMesh
            {
                VerticesBufferViewIndex = AddView(merged.Positions, BufferContentType.Vec3Array),
                IndicesBufferViewIndex = AddView(merged.Indices, BufferContentType.IntElementArray),
            };
        }

        var definition = new Asset
        {
            Variants = new[]
            {
                new AssetVariant
                {
                    Id = options.VariantId,
                    Name = Path.GetFileNameWithoutExtension(gltfPath),
                    Meshes = meshes,
                    PlaceholderMesh = placeholderMesh,
                },
            },
            BufferViews = bufferViews.ToArray(),
            Materials = materialNames.ToArray(),
            Buffers = new[] { $"{options.AssetPackageId:D}.bin" },
        };

        var bufferBytes = buffer.ToArray();
        return new AssetPackage
        {
            Id = options.AssetPackageId,
            AssetDefinition = definition,
            Buffers = new[] { new Lazy<byte[]>(() => bufferBytes) },
            MaterialPackages = materialNames
                .Select((name, i) => new Lazy<AssetMaterialPackage>(() => new AssetMaterialPackage(name, () => new MemoryStream(materialPackages[i], writable: false))))
                .ToArray(),
        };
    }

    private static Primitive Transform(Primitive primitive, mat4 transform) => new()
    {
        Positions = primitive.Positions.Select(p => new vec3(transform * new vec4(p, 1f))).ToArray(),
        Normals = primitive.Normals?.Select(v => new vec3(transform * new vec4(v, 0f)).NormalizedSafe).ToArray(),
        TextureCoordinates = primitive.TextureCoordinates,
        Indices = primitive.Indices,
        MaterialIndex = primitive.MaterialIndex,
    };

    private static Primitive Merge(IEnumerable<Primitive> primitives, int materialIndex)
    {
        var list = primitives.ToList();
        var positions = new List<vec3>();
        var indices = new List<int>();
        bool withNormals = list.All(p => p.Normals != null);
        bool withTextureCoordinates = list.All(p => p.TextureCoordinates != null);
        var normals = new List<vec3>();
        var textureCoordinates = new List<vec2>();
        foreach (var primitive in list)
        {
            // Indices are offset by the vertices of the primitives before.
            indices.AddRange(primitive.Indices.Select(i => i + positions.Count));
            positions.AddRange(primitive.Positions);
            if (withNormals) normals.AddRange(primitive.Normals!);
            if (withTextureCoordinates) textureCoordinates.AddRange(primitive.TextureCoordinates!);
        }

        return new Primitive
        {
            Positions = positions.ToArray(),
            Normals = withNormals ? normals.ToArray() : null,
            TextureCoordinates = withTextureCoordinates ? textureCoordinates.ToArray() : null,
            Indices = indices.ToArray(),
            MaterialIndex = materialIndex,
        };
    }

    private static Primitive CreateBox(IEnumerable<vec3> points)
    {
        var min = new vec3(float.MaxValue);
        var max = new vec3(float.MinValue);
        foreach (var p in points)
        {
            min = vec3.Min(min, p);
            max = vec3.Max(max, p);
        }

        var corners = Enumerable.Range(0, 8)
            .Select(i => new vec3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z))
            .ToArray();
        int[] indices =
        {
            0, 2, 1, 1, 2, 3, // z min
            4, 5, 6, 5, 7, 6, // z max
            0, 1, 4, 1, 5, 4, // y min
            2, 6, 3, 3, 6, 7, // y max
            0, 4, 2, 2, 4, 6, // x min
            1, 3, 5, 3, 7, 5, // x max
        };
        return new Primitive { Positions = corners, Indices = indices, MaterialIndex = 0 };
    }

    /// <summary>Reads accessors, meshes, nodes, images and materials of one glTF document.</summary>
    private sealed class GltfReader
    {
        private const int ComponentByte = 5120, ComponentUnsignedByte = 5121, ComponentShort = 5122, ComponentUnsignedShort = 5123, ComponentUnsignedInt = 5125, ComponentFloat = 5126;

        private readonly JObject _root;
        private readonly string _directory;
        private readonly Dictionary<int, byte[]> _buffers = new();

        public GltfReader(JObject root, string directory)
        {
            _root = root;
            _directory = directory;
        }

        private JArray Array(string name) => (_root[name] as JArray) ?? new JArray();

        private byte[] ReadUri(string uri)
        {
            if (uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                var comma = uri.IndexOf(',');
                return Convert.FromBase64String(uri[(comma + 1)..]);
            }

            return File.ReadAllBytes(Path.Combine(_directory, Uri.UnescapeDataString(uri)));
        }

        private byte[] GetBuffer(int index)
        {
            if (!_buffers.TryGetValue(index, out var data))
            {
                var uri = (string?)Array("buffers")[index]["uri"] ?? throw new InvalidDataException("glTF buffers without uri (binary glTF) are not supported.");
                _buffers[index] = data = ReadUri(uri);
            }

            return data;
        }

        private ReadOnlyMemory<byte> GetBufferView(int index, out int byteStride)
        {
            var view = Array("bufferViews")[index];
            byteStride = (int?)view["byteStride"] ?? 0;
            return GetBuffer((int)view["buffer"]!).AsMemory((int?)view["byteOffset"] ?? 0, (int)view["byteLength"]!);
        }

        private static int ComponentCount(string type) => type switch
        {
            "SCALAR" => 1,
            "VEC2" => 2,
            "VEC3" => 3,
            "VEC4" => 4,
            "MAT4" => 16,
            _ => throw new InvalidDataException($"Unsupported glTF accessor type '{type}'."),
        };

        private static int ComponentSize(int componentType) => componentType switch
        {
            ComponentByte or ComponentUnsignedByte => 1,
            ComponentShort or ComponentUnsignedShort => 2,
            ComponentUnsignedInt or ComponentFloat => 4,
            _ => throw new InvalidDataException($"Unsupported glTF component type {componentType}."),
        };

        /// <summary>The accessor's values as doubles, element by element, component by component.</summary>
        public double[] ReadAccessor(int index, out int components)
        {
            var accessor = Array("accessors")[index];
            var count = (int)accessor["count"]!;
            var componentType = (int)accessor["componentType"]!;
            components = ComponentCount((string)accessor["type"]!);
            var normalized = (bool?)accessor["normalized"] ?? false;
            var result = new double[count * components];
            if (accessor["bufferView"] is not JValue viewIndex)
            {
                return result;
            }

            var data = GetBufferView((int)viewIndex, out var stride).Span[((int?)accessor["byteOffset"] ?? 0)..];
            var size = ComponentSize(componentType);
            if (stride == 0)
            {
                stride = size * components;
            }

            for (int e = 0; e < count; e++)
            {
                for (int c = 0; c < components; c++)
                {
                    var slice = data.Slice(e * stride + c * size, size);
                    double value = componentType switch
                    {
                        ComponentByte => (sbyte)slice[0],
                        ComponentUnsignedByte => slice[0],
                        ComponentShort => BitConverter.ToInt16(slice),
                        ComponentUnsignedShort => BitConverter.ToUInt16(slice),
                        ComponentUnsignedInt => BitConverter.ToUInt32(slice),
                        _ => BitConverter.ToSingle(slice),
                    };
                    if (normalized)
                    {
                        value = componentType switch
                        {
                            ComponentByte => Math.Max(value / 127.0, -1.0),
                            ComponentUnsignedByte => value / 255.0,
                            ComponentShort => Math.Max(value / 32767.0, -1.0),
                            ComponentUnsignedShort => value / 65535.0,
                            _ => value,
                        };
                    }

                    result[e * components + c] = value;
                }
            }

            return result;
        }

        private vec3[] ReadVec3(int index)
        {
            var values = ReadAccessor(index, out var components);
            return Enumerable.Range(0, values.Length / components).Select(i => new vec3((float)values[i * components], (float)values[i * components + 1], (float)values[i * components + 2])).ToArray();
        }

        private vec2[] ReadVec2(int index)
        {
            var values = ReadAccessor(index, out var components);
            return Enumerable.Range(0, values.Length / components).Select(i => new vec2((float)values[i * components], (float)values[i * components + 1])).ToArray();
        }

        public Primitive[] ReadMesh(int meshIndex)
        {
            var result = new List<Primitive>();
            foreach (var primitive in (Array("meshes")[meshIndex]["primitives"] as JArray) ?? new JArray())
            {
                // Only triangle lists (mode 4, the default) are read.
                if (((int?)primitive["mode"] ?? 4) != 4 || primitive["attributes"]?["POSITION"] is not JValue position)
                {
                    continue;
                }

                var positions = ReadVec3((int)position);
                var attributes = primitive["attributes"]!;
                var indices = primitive["indices"] is JValue indexAccessor
                    ? ReadAccessor((int)indexAccessor, out _).Select(v => (int)v).ToArray()
                    : Enumerable.Range(0, positions.Length).ToArray();
                result.Add(new Primitive
                {
                    Positions = positions,
                    Normals = attributes["NORMAL"] is JValue normal ? ReadVec3((int)normal) : null,
                    TextureCoordinates = attributes["TEXCOORD_0"] is JValue uv ? ReadVec2((int)uv) : null,
                    Indices = indices,
                    MaterialIndex = (int?)primitive["material"] ?? -1,
                });
            }

            return result.ToArray();
        }

        /// <summary>The nodes of the default scene (or of all root nodes) with their world transformations.</summary>
        public IEnumerable<(JObject Node, mat4 Transform)> EnumerateSceneNodes()
        {
            var nodes = Array("nodes");
            IEnumerable<int> roots;
            var scenes = Array("scenes");
            if (scenes.Count > 0)
            {
                roots = ((scenes[(int?)_root["scene"] ?? 0]["nodes"] as JArray) ?? new JArray()).Select(n => (int)n);
            }
            else
            {
                var children = nodes.SelectMany(n => (n["children"] as JArray) ?? new JArray()).Select(c => (int)c).ToHashSet();
                roots = Enumerable.Range(0, nodes.Count).Where(i => !children.Contains(i));
            }

            var stack = new Stack<(int Index, mat4 Parent)>(roots.Reverse().Select(r => (r, mat4.Identity)));
            while (stack.Count > 0)
            {
                var (index, parent) = stack.Pop();
                var node = (JObject)nodes[index];
                var world = parent * LocalTransform(node);
                yield return (node, world);
                foreach (var child in ((node["children"] as JArray) ?? new JArray()).Select(c => (int)c).Reverse())
                {
                    stack.Push((child, world));
                }
            }
        }

        private static mat4 LocalTransform(JObject node)
        {
            if (node["matrix"] is JArray matrix && matrix.Count == 16)
            {
                // glTF matrices are column-major, as GlmSharp's.
                return new mat4(matrix.Select(v => (float)v).ToArray());
            }

            var t = node["translation"] is JArray ta ? new vec3((float)ta[0], (float)ta[1], (float)ta[2]) : vec3.Zero;
            var r = node["rotation"] is JArray ra ? new quat((float)ra[0], (float)ra[1], (float)ra[2], (float)ra[3]) : quat.Identity;
            var s = node["scale"] is JArray sa ? new vec3((float)sa[0], (float)sa[1], (float)sa[2]) : vec3.Ones;
            return mat4.Translate(t) * r.ToMat4 * mat4.Scale(s);
        }

        private byte[]? ReadImage(int textureIndex, out string fileName)
        {
            fileName = $"texture_{textureIndex}.png";
            if (Array("textures").ElementAtOrDefault(textureIndex)?["source"] is not JValue source)
            {
                return null;
            }

            var image = Array("images")[(int)source];
            if ((string?)image["uri"] is { } uri)
            {
                fileName = uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ? fileName : Path.GetFileName(Uri.UnescapeDataString(uri));
                return ReadUri(uri);
            }

            if (image["bufferView"] is JValue view)
            {
                fileName = (string?)image["mimeType"] == "image/jpeg" ? $"texture_{textureIndex}.jpg" : fileName;
                return GetBufferView((int)view, out _).ToArray();
            }

            return null;
        }

        /// <summary>An exchangeable material package for one glTF material; the name is unique among <paramref name="usedNames"/>.</summary>
        public (string Name, byte[] Package) CreateMaterialPackage(JObject material, int index, IReadOnlyCollection<string> usedNames)
        {
            var baseName = (string?)material["name"] is { Length: > 0 } n ? n : index < 0 ? "Default" : $"Material {index}";
            var name = baseName;
            for (int i = 1; usedNames.Contains(name); i++)
            {
                name = $"{baseName} {i}";
            }

            var pbr = material["pbrMetallicRoughness"];
            var color = (pbr?["baseColorFactor"] as JArray)?.Select(v => (float)v).ToArray() ?? new[] { 1f, 1f, 1f, 1f };
            var exchangeable = new ExchangeableMaterial
            {
                Name = name,
                Type = ExchangeableMaterialType.Standard,
                DiffuseColor = new[] { color[0], color[1], color[2] },
                Opacity = color.Length > 3 ? color[3] : 1f,
                Roughness = (float?)pbr?["roughnessFactor"] ?? 1f,
                Metallic = (float?)pbr?["metallicFactor"] ?? 1f,
                DoubleSided = (bool?)material["doubleSided"] ?? false,
            };

            var textures = new Dictionary<string, byte[]>();
            if (pbr?["baseColorTexture"]?["index"] is JValue textureIndex && ReadImage((int)textureIndex, out var fileName) is { } image)
            {
                exchangeable.DiffuseTexture = new ExchangeableMaterialTexture { File = fileName, Slot = ExchangeableTextureSlot.Diffuse };
                textures[fileName] = image;
            }

            return (name, ExchangeableMaterialPacker.PackMaterialPackage(exchangeable, textures));
        }
    }
}

/// <summary>Registers <see cref="GltfAssetConverter"/> as <see cref="IEltadorAssetConverter"/>.</summary>
public class AssetConversionModule : Autofac.Module
{
    protected override void Load(Autofac.ContainerBuilder builder)
    {
        Autofac.RegistrationExtensions.RegisterType<GltfAssetConverter>(builder).As<IEltadorAssetConverter>().SingleInstance();
    }
}
