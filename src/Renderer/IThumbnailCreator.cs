/*
 * Asynchronously produces a viewport screenshot as a byte array.
 */
using System.Threading.Tasks;

namespace Eltador.ViewModels.Renderer
{
    public interface IThumbnailCreator
    {
        Task<byte[]> CreateViewportScreenshotAsync();
    }
}
