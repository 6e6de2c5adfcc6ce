namespace Eltador.ViewModels.ViewManagement;

public interface IFavoriteViewSyncer
{
    /// <summary>
    /// Copies all favorites from the active project to Eltador and applies any document changes.
    /// </summary>
    void SendToEltador();
}
