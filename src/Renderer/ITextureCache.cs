/*
 * Writes byte content to cached files and cleans up previously leftover ones.
 */
namespace Eltador.ViewModels.Renderer
{
    public interface ITextureCache
    {
        string Write(byte[] content, string filenameSuggestion, string @extension);
        void CleanPreviouslyLeftoverFiles();
    }
}
