/*
 * Asynchronously supplies the scene data for standalone use.
 */
using System.Threading.Tasks;

namespace Eltador.ViewModels.Standalone
{
    public interface ISceneDataProvider
    {
        Task<SceneData> GetSceneDataAsync();
    }
}
