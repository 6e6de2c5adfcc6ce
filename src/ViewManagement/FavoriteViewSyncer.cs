using Eltador.RendererApi;

namespace Eltador.ViewModels.ViewManagement;

/// <summary>
/// Sends the favourite views of the active document to the renderer; called during each world
/// update so the renderer's view list follows document changes.
/// </summary>
public class FavoriteViewSyncer : IFavoriteViewSyncer
{
    private readonly IFavoriteViewProvider _favoriteViewProvider;
    private readonly IEltadorInstance _eltador;
    private readonly ILogger _logger;

    public FavoriteViewSyncer(IFavoriteViewProvider favoriteViewProvider, IEltadorInstance eltador, ILogger logger)
    {
        _favoriteViewProvider = favoriteViewProvider;
        _eltador = eltador;
        _logger = logger;
    }

    public void SendToEltador()
    {
        using var scope = _eltador.BeginApiScope();
        if (!scope.TryGetViewsApi(out var viewsApi))
        {
            _logger.LogWarning("The renderer offers no views API; favourite views were not sent.");
            return;
        }

        var result = viewsApi.SetViews(_favoriteViewProvider.FavoriteViews);
        if (result != EltadorResult.Success)
        {
            _logger.LogWarning($"Sending {_favoriteViewProvider.FavoriteViews.Length} favourite views failed: {result}");
        }
    }
}
