/*
 * Checks video textures and produces thumbnails through renderer utility calls. Each call runs
 * inside its own API scope, which is disposed when the method returns.
 */
using Eltador.FileSystem;
using Eltador.RendererApi;

namespace Eltador.ViewModels;

public class VideoTextureHandler : IVideoTextureHandler
{
    private readonly IEltadorInstance _eltadorInstance;
    private readonly IFileSystemProvider _fileSystemProvider;
    private readonly IDeletionQueue _deletionQueue;
    private readonly ILogger _logger;

    public VideoTextureHandler(IEltadorInstance eltadorInstance,
                               IFileSystemProvider fileSystemProvider,
                               IDeletionQueue deletionQueue,
                               ILogger logger)
    {
        _eltadorInstance = eltadorInstance;
        _fileSystemProvider = fileSystemProvider;
        _deletionQueue = deletionQueue;
        _logger = logger;
    }

    public bool ValidateVideoTexture(string videoTexturePath)
    {
        using var apiScope = _eltadorInstance.BeginApiScope();
        return apiScope.GetUtilitiesApi().CheckVideoTextureSupport(videoTexturePath) == VideoCheckResult.Success;
    }

    /// <summary>
    /// The thumbnail goes to the temporary folder, named after the video without its extension, so
    /// clip.mp4 becomes clip_thumbnail.jpg. Videos with the same name in different folders share
    /// this path, so any old file is deleted first. The file is queued for deletion only on
    /// success. Exceptions are logged and reported as false with a null path.
    /// </summary>
    public bool TryGenerateVideoThumbnail(string videoTexturePath, out string thumbnailPath)
    {
        using var apiScope = _eltadorInstance.BeginApiScope();
        try
        {
            thumbnailPath = Path.Combine(TempPath.GetTempPath(), Path.GetFileNameWithoutExtension(videoTexturePath) + "_thumbnail.jpg");

            if (_fileSystemProvider.Exists(thumbnailPath))
            {
                _fileSystemProvider.Delete(thumbnailPath);
            }

            if (apiScope.GetUtilitiesApi().TryGenerateVideoThumbnail(videoTexturePath, thumbnailPath))
            {
                _deletionQueue.AddFileDeletion(thumbnailPath);

                return true;
            }
        }
        catch (Exception exception)
        {
            _logger.LogException(exception);
        }

        thumbnailPath = null;
        return false;
    }
}
