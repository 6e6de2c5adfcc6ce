using System;
using System.ComponentModel;
using Eltador.Renderer;
using System.Threading.Tasks;

namespace Eltador.ViewModels.ViewManagement;

public sealed partial class FavoriteViewProvider
{
    /// <summary>
    /// Favourite flags or stored sun positions changed; the cache is rechecked. Faults are logged,
    /// because the event's sender does not await the handler.
    /// </summary>
    private void OnEltadorViewsDataChangedHandleExceptions(object? sender, EventArgs e)
    {
        _ = LogFaultsAsync(OnEltadorViewsDataChangedAsync());
    }

    /// <summary>
    /// The renderer shows another document (or its accessibility changed): its favourite views are
    /// loaded and the published list follows it.
    /// </summary>
    private void OnRendererActiveDocumentChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!string.IsNullOrEmpty(e.PropertyName)
            && e.PropertyName != nameof(IRendererActiveDocumentObserver.Source)
            && e.PropertyName != nameof(IRendererActiveDocumentObserver.IsSourceAccessible))
        {
            return;
        }

        _ = LogFaultsAsync(OnRenderedDocumentChangedAsync(_activeDocumentObserver.Source));
    }

    private async Task LogFaultsAsync(Task task)
    {
        try
        {
            await task;
        }
        catch (Exception ex)
        {
            _logger.LogException(ex);
        }
    }
}
