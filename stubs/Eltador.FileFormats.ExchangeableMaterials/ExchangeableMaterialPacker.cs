// Replacement for the maker's library Eltador.FileFormats.ExchangeableMaterials: packs and unpacks exchangeable material package files.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace Eltador.FileFormats.ExchangeableMaterials
{
    /// <summary>
    /// The package is a ZIP archive: <c>material.json</c> holds the material (texture files named by
    /// their entry under <c>textures/</c>), each texture is stored as <c>textures/&lt;name&gt;</c>.
    /// </summary>
    public static class ExchangeableMaterialPacker
    {
        public const string FormatName = "eltador-exchangeable-material";
        public const int FormatVersion = 1;
        public const string MaterialEntryName = "material.json";
        public const string TextureDirectoryName = "textures/";

        private sealed class PackageDocument
        {
            public string Format { get; set; } = FormatName;
            public int Version { get; set; } = FormatVersion;
            public ExchangeableMaterial Material { get; set; } = new();
        }

        /// <summary>
        /// Packs the material with the given texture contents, keyed by the texture file values the
        /// material holds. Textures of the material without content are dropped from the package.
        /// </summary>
        public static byte[] PackMaterialPackage(ExchangeableMaterial material, IReadOnlyDictionary<string, byte[]> textures)
        {
            if (material is null)
            {
                throw new ArgumentNullException(nameof(material));
            }

            var packedMaterial = material.Clone();
            var entryNames = new Dictionary<string, string>(StringComparer.Ordinal);
            var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            string EntryNameFor(string key)
            {
                if (entryNames.TryGetValue(key, out var existing))
                {
                    return existing;
                }

                var fileName = Path.GetFileName(key);
                if (string.IsNullOrEmpty(fileName))
                {
                    fileName = "texture";
                }

                var candidate = fileName;
                for (int i = 2; !usedNames.Add(candidate); i++)
                {
                    candidate = $"{Path.GetFileNameWithoutExtension(fileName)}_{i}{Path.GetExtension(fileName)}";
                }

                entryNames[key] = candidate;
                return candidate;
            }

            ExchangeableMaterialTexture? Repoint(ExchangeableMaterialTexture? texture)
            {
                if (texture is null || string.IsNullOrEmpty(texture.File))
                {
                    return texture;
                }

                if (!textures.ContainsKey(texture.File))
                {
                    return null;
                }

                texture.File = EntryNameFor(texture.File);
                return texture;
            }

            packedMaterial.DiffuseTexture = Repoint(packedMaterial.DiffuseTexture);
            packedMaterial.MaskTexture = Repoint(packedMaterial.MaskTexture);
            packedMaterial.BumpTexture = Repoint(packedMaterial.BumpTexture);
            packedMaterial.RoughnessTexture = Repoint(packedMaterial.RoughnessTexture);

            using var buffer = new MemoryStream();
            using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
            {
                var document = new PackageDocument { Material = packedMaterial };
                var materialEntry = archive.CreateEntry(MaterialEntryName, CompressionLevel.Optimal);
                using (var writer = new StreamWriter(materialEntry.Open(), new UTF8Encoding(false)))
                {
                    writer.Write(JsonConvert.SerializeObject(document, Formatting.Indented));
                }

                foreach (var (key, content) in textures)
                {
                    var entry = archive.CreateEntry(TextureDirectoryName + EntryNameFor(key), CompressionLevel.Optimal);
                    using var entryStream = entry.Open();
                    entryStream.Write(content, 0, content.Length);
                }
            }

            return buffer.ToArray();
        }

        /// <summary>Reads a package; throws <see cref="InvalidDataException"/> when it is none.</summary>
        public static ExchangeableMaterialPackage UnpackMaterialPackage(Stream packageStream)
        {
            if (packageStream is null)
            {
                throw new ArgumentNullException(nameof(packageStream));
            }

            ZipArchive archive;
            try
            {
                archive = new ZipArchive(packageStream, ZipArchiveMode.Read, leaveOpen: true);
            }
            catch (InvalidDataException e)
            {
                throw new InvalidDataException("The file is no exchangeable material package.", e);
            }

            using (archive)
            {
                var materialEntry = archive.GetEntry(MaterialEntryName)
                                    ?? throw new InvalidDataException($"The package has no {MaterialEntryName}.");
                PackageDocument? document;
                using (var reader = new StreamReader(materialEntry.Open(), Encoding.UTF8))
                {
                    document = JsonConvert.DeserializeObject<PackageDocument>(reader.ReadToEnd());
                }

                if (document?.Material is null || document.Format != FormatName)
                {
                    throw new InvalidDataException("The package holds no exchangeable material.");
                }

                if (document.Version > FormatVersion)
                {
                    throw new InvalidDataException($"The package format version {document.Version} is newer than {FormatVersion}.");
                }

                var textures = new Dictionary<string, byte[]>(StringComparer.Ordinal);
                foreach (var entry in archive.Entries.Where(e => e.FullName.StartsWith(TextureDirectoryName, StringComparison.Ordinal) && e.Name.Length > 0))
                {
                    using var entryStream = entry.Open();
                    using var content = new MemoryStream();
                    entryStream.CopyTo(content);
                    textures[entry.FullName.Substring(TextureDirectoryName.Length)] = content.ToArray();
                }

                return new ExchangeableMaterialPackage(document.Material, textures);
            }
        }
    }
}
