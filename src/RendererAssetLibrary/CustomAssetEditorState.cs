/*
 * Tells whether the custom asset editor is running; NotRunning is the default.
 */
namespace Eltador.ViewModels.RendererAssetLibrary
{
    public enum CustomAssetEditorState
    {
        NotRunning,
        Running
    }
}
