/*
 * Material loading progress: in progress, finished or failed.
 */
namespace Eltador.ViewModels.MaterialLibrary;

public enum LoadingState
{
    Loading,
    Loaded,
    LoadingFailed
}
