/*
 * Supplies the image shown in place of a texture that cannot be loaded, read from a fixed path
 * under the renderer textures folder.
 */
#nullable enable
using System.IO;
using Eltador.FileSystem;
using SkiaSharp;

namespace Eltador.ViewModels.Materials.Textures.TextureSourceProvider
{
    public class FallbackImageProvider : IFallbackImageProvider
    {
        private readonly IFileSystemProvider _fileSystemProvider;
        private readonly IApplicationDirectories _applicationDirectories;

        public FallbackImageProvider(IFileSystemProvider fileSystemProvider, IApplicationDirectories applicationDirectories)
        {
            _fileSystemProvider = fileSystemProvider;
            _applicationDirectories = applicationDirectories;

            FallbackImagePath = Path.Combine(_applicationDirectories.RendererTextures, "Eltador", "Common", "invalidTexture.png");
        }

        public string FallbackImagePath { get; }


        public SKBitmap LoadFallbackImage()
        {
            using var fileStream = _fileSystemProvider.OpenRead(FallbackImagePath);
            // Opens and decodes the file on every call, so each call returns a new bitmap; the
            // stream is closed once decoding returns.
            return SKBitmap.Decode(fileStream);
        }
    }
}
