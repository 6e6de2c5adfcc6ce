// Replacement for the maker's library Eltador.FileFormats.ExchangeableMaterials: reads and writes the texture files of exchangeable materials.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Eltador.FileSystem;
using Microsoft.Extensions.Logging;

namespace Eltador.FileFormats.ExchangeableMaterials
{
    public class ExchangeableMaterialTextureFilesHelper
    {
        private readonly IFileSystemProvider _fileSystemProvider;
        private readonly ILogger _logger;

        public ExchangeableMaterialTextureFilesHelper(IFileSystemProvider fileSystemProvider, ILogger logger)
        {
            _fileSystemProvider = fileSystemProvider;
            _logger = logger;
        }

        /// <summary>
        /// The contents of the material's texture files, keyed by the file value the material holds.
        /// A file that cannot be read is left out (and logged).
        /// </summary>
        public Dictionary<string, byte[]> GetMaterialTextures(ExchangeableMaterial material)
        {
            var textures = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            foreach (var texture in material.GetTextures())
            {
                if (textures.ContainsKey(texture.File))
                {
                    continue;
                }

                try
                {
                    textures[texture.File] = _fileSystemProvider.ReadAllBytes(texture.File);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    _logger?.LogWarning(e, "Texture file '{File}' of material '{Material}' cannot be read", texture.File, material.Name);
                }
            }

            return textures;
        }

        /// <summary>
        /// Writes the material's textures into the directory (in sub-folders named by content hash) and points the
        /// material's texture files at the written files. An existing file is overwritten only when the
        /// callback agrees for its texture name; otherwise nothing more is written and false is returned.
        /// </summary>
        public bool TryWriteMaterialTexturesToTargetDirectory(
            string targetDirectory,
            ExchangeableMaterial material,
            Dictionary<string, byte[]> textures,
            Func<string, bool> confirmTextureOverwrite)
        {
            _fileSystemProvider.CreateDirectory(targetDirectory);
            var written = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var texture in material.GetTextures())
            {
                if (written.TryGetValue(texture.File, out var writtenPath))
                {
                    texture.File = writtenPath;
                    continue;
                }

                if (!TryFindTexture(textures, texture.File, out var key, out var content))
                {
                    continue;
                }

                var textureName = Path.GetFileName(key);
                var (path, _) = GetTexturePathAndHash(targetDirectory, textureName, content);
                if (_fileSystemProvider.Exists(path) && !confirmTextureOverwrite(textureName))
                {
                    return false;
                }

                _fileSystemProvider.CreateDirectory(Path.GetDirectoryName(path)!);
                _fileSystemProvider.WriteAllBytes(path, content);
                written[texture.File] = path;
                texture.File = path;
            }

            return true;
        }

        /// <summary>
        /// Finds a texture's content by the file value the material holds: the package entry name, or a
        /// path this helper wrote the texture to before (a material whose textures were already written
        /// elsewhere, e.g. into a temporary folder).
        /// </summary>
        private static bool TryFindTexture(Dictionary<string, byte[]> textures, string file, out string key, out byte[] content)
        {
            if (textures.TryGetValue(file, out content!))
            {
                key = file;
                return true;
            }

            foreach (var (candidateKey, candidateContent) in textures)
            {
                var relativePath = GetTexturePathAndHash(string.Empty, Path.GetFileName(candidateKey), candidateContent).path;
                if (file.EndsWith(Path.DirectorySeparatorChar + relativePath, StringComparison.Ordinal)
                    || file.EndsWith(Path.AltDirectorySeparatorChar + relativePath.Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.Ordinal))
                {
                    key = candidateKey;
                    content = candidateContent;
                    return true;
                }
            }

            key = file;
            content = Array.Empty<byte>();
            return false;
        }

        /// <summary>
        /// The path under which a texture is stored in a directory: <c>&lt;directory&gt;/&lt;first 16 hex digits of the
        /// content's SHA-256&gt;/&lt;file name&gt;</c>, so the name is kept and different contents of one name never collide.
        /// </summary>
        public static (string path, string hash) GetTexturePathAndHash(string directory, string fileName, byte[] content)
        {
            var hash = Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();
            return (Path.Combine(directory, hash.Substring(0, 16), Path.GetFileName(fileName)), hash);
        }
    }
}
