/*
 * Maps an asset identifier to a file path, either asynchronously or through a Try lookup that
 * returns a bool.
 */
using System;
using System.Threading.Tasks;

namespace Eltador.ViewModels.Assets;

public interface IAssetFileProvider
{
    Task<string> GetFilePathAsync(Guid identifier);

    bool TryGetFilePath(Guid identifier, out string assetFilePath);
}
