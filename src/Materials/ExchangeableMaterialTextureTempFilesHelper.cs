/*
 * Writes a material's textures into a temporary directory through the base helper, passing a
 * filter that accepts every entry. It then registers that directory with the deletion queue. The
 * directory is queued only after the write call has returned.
 */
using System.Collections.Generic;
using Eltador.FileFormats.ExchangeableMaterials;
using Eltador.FileSystem;

namespace Eltador.ViewModels.Materials;

public class ExchangeableMaterialTextureTempFilesHelper : ExchangeableMaterialTextureFilesHelper
{
    private readonly IDeletionQueue _deletionQueue;

    public ExchangeableMaterialTextureTempFilesHelper(IFileSystemProvider fileSystemProvider, IDeletionQueue deletionQueue, ILogger logger) : base(fileSystemProvider, logger)
    {
        _deletionQueue = deletionQueue;
    }

    public void WriteMaterialTexturesToTempFiles(string texturesTempDirectory, ExchangeableMaterial material, Dictionary<string, byte[]> textures)
    {
        TryWriteMaterialTexturesToTargetDirectory(texturesTempDirectory, material, textures, _ => true);
        _deletionQueue.AddDirectoryDeletion(texturesTempDirectory);
    }
}
