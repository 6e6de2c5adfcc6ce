// Replacement for the maker's library Eltador.FileFormats.AssetFormat.Serialization: an asset package on disk (definition JSON, binary buffers, material packages).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using GlmSharp;

namespace Eltador.FileFormats.AssetFormat.Serialization
{
    /// <summary>One exchangeable material package of an asset package.</summary>
    public class AssetMaterialPackage
    {
        private readonly Func<Stream> _openStream;

        public AssetMaterialPackage(string filename, Func<Stream> openStream)
        {
            Filename = filename;
            _openStream = openStream;
        }

        public string Filename { get; }

        /// <summary>Opens the package's content; the caller disposes the stream.</summary>
        public Stream GetStream() => _openStream();
    }

    /// <summary>An asset with its geometry buffers and material packages.</summary>
    public class AssetPackage
    {
        public Guid Id { get; init; }

        public Asset AssetDefinition { get; init; } = new();

        /// <summary>The binary buffers, by buffer index; read when first used.</summary>
        public IReadOnlyList<Lazy<byte[]>> Buffers { get; init; } = Array.Empty<Lazy<byte[]>>();

        /// <summary>The material packages, by material index; opened when first used.</summary>
        public IReadOnlyList<Lazy<AssetMaterialPackage>> MaterialPackages { get; init; } = Array.Empty<Lazy<AssetMaterialPackage>>();

        /// <summary>The elements of a buffer view, typed by its content type (short[], int[], float[], vec2[], vec3[] or vec4[]).</summary>
        public Array GetBufferData(int bufferViewIndex)
        {
            var view = AssetDefinition.BufferViews[bufferViewIndex];
            var bytes = GetViewBytes(view);
            return view.Type switch
            {
                BufferContentType.ShortElementArray => MemoryMarshal.Cast<byte, short>(bytes).ToArray(),
                BufferContentType.IntElementArray => MemoryMarshal.Cast<byte, int>(bytes).ToArray(),
                BufferContentType.FloatArray => MemoryMarshal.Cast<byte, float>(bytes).ToArray(),
                BufferContentType.Vec2Array => ToVectors(MemoryMarshal.Cast<byte, float>(bytes), 2, f => new vec2(f[0], f[1])),
                BufferContentType.Vec3Array => ToVectors(MemoryMarshal.Cast<byte, float>(bytes), 3, f => new vec3(f[0], f[1], f[2])),
                BufferContentType.Vec4Array => ToVectors(MemoryMarshal.Cast<byte, float>(bytes), 4, f => new vec4(f[0], f[1], f[2], f[3])),
                _ => throw new InvalidDataException($"Unknown buffer content type {view.Type}."),
            };
        }

        /// <summary>The elements of a buffer view as <typeparamref name="T"/>; short indices widen to int.</summary>
        public T[] GetBufferData<T>(int bufferViewIndex)
        {
            var data = GetBufferData(bufferViewIndex);
            switch (data)
            {
                case T[] typed:
                    return typed;
                case short[] shorts when typeof(T) == typeof(int):
                    return (T[])(object)shorts.Select(s => (int)s).ToArray();
                case vec3[] vectors when typeof(T) == typeof(vec2):
                    return (T[])(object)vectors.Select(v => new vec2(v.x, v.y)).ToArray();
                default:
                    throw new InvalidCastException($"Buffer view {bufferViewIndex} holds {data.GetType().GetElementType()?.Name}, not {typeof(T).Name}.");
            }
        }

        private ReadOnlySpan<byte> GetViewBytes(BufferView view)
        {
            var buffer = Buffers[view.Buffer].Value;
            if (view.ByteOffset < 0 || view.ByteLength < 0 || view.ByteOffset + view.ByteLength > buffer.Length || view.ByteLength % view.ElementSize != 0)
            {
                throw new InvalidDataException($"Buffer view out of range of buffer {view.Buffer}.");
            }

            return new ReadOnlySpan<byte>(buffer, view.ByteOffset, view.ByteLength);
        }

        private static TVector[] ToVectors<TVector>(ReadOnlySpan<float> floats, int components, Func<float[], TVector> create)
        {
            var result = new TVector[floats.Length / components];
            var element = new float[components];
            for (int i = 0; i < result.Length; i++)
            {
                floats.Slice(i * components, components).CopyTo(element);
                result[i] = create(element);
            }

            return result;
        }
    }

    /// <summary>Reads asset packages: the definition is <c>&lt;assetId&gt;_definition.json</c>, buffers and material packages are files beside it.</summary>
    public static class AssetPackageSerializer
    {
        public static string GetAssetDefinitionFilename(Guid assetId) => $"{assetId:D}_definition.json";

        /// <param name="openFile">Opens a file of the package by its name (relative to the package folder).</param>
        public static AssetPackage Deserialize(Guid assetId, string directory, Func<string, Stream> openFile)
        {
            Asset definition;
            using (var stream = openFile(GetAssetDefinitionFilename(assetId)))
            {
                definition = AssetFormatSerializer.Deserialize(stream);
            }

            byte[] ReadAll(string name)
            {
                using var stream = openFile(name);
                using var memory = new MemoryStream();
                stream.CopyTo(memory);
                return memory.ToArray();
            }

            return new AssetPackage
            {
                Id = assetId,
                AssetDefinition = definition,
                Buffers = definition.Buffers.Select(name => new Lazy<byte[]>(() => ReadAll(name))).ToArray(),
                MaterialPackages = definition.Materials
                    .Select(name => new Lazy<AssetMaterialPackage>(() => new AssetMaterialPackage(name, () => openFile(name))))
                    .ToArray(),
            };
        }
    }
}
