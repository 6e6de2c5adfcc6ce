/*
 * Validates video texture files and tries to produce a thumbnail, returning its path on success.
 */
namespace Eltador.ViewModels
{
    public interface IVideoTextureHandler
    {
        bool ValidateVideoTexture(string videoTexturePath);
        bool TryGenerateVideoThumbnail(string videoTexturePath, out string thumbnailPath);
    }
}
