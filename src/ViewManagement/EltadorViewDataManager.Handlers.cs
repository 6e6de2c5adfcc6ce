using System;
using System.ComponentModel;
using Eltador.Renderer;
using System.Threading.Tasks;
using Eltador.Cad.Views;

namespace Eltador.ViewModels.ViewManagement;

public partial class EltadorViewDataManager
{
    /// <summary>
    /// A new rendered document (or a change of its accessibility) gets its own embedded
    /// providers; stale entries of the new document are then cleaned up.
    /// </summary>
    private void RendererDocumentObserver_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!string.IsNullOrEmpty(e.PropertyName)
            && e.PropertyName != nameof(IRendererActiveDocumentObserver.Source)
            && e.PropertyName != nameof(IRendererActiveDocumentObserver.IsSourceAccessible))
        {
            return;
        }

        UpdateEmbeddedEltadorViewsProvider();
        UpdateEmbeddedSettingsProvider();
        RaiseEltadorViewsDataChanged();

        if (_embeddedEltadorViewsProvider is not null)
        {
            ObserveFault(UpdateViewsDataAsync());
        }
    }

    /// <summary>
    /// Keeps the stored view reference in step when a view of the rendered document is renamed.
    /// </summary>
    private void CadViews_UpdateViewReferenceOnViewRenamed(object? sender, ViewChangedEventArgs e)
    {
        if (e.OldName == e.View.Name
            || _embeddedEltadorViewsProvider is null
            || !ReferenceEquals(e.View.Document, _rendererDocumentObserver.Source))
        {
            return;
        }

        e.AddAwaitedTask(ObserveFault(UpdateViewReferenceNameAsync(e)));
    }

    /// <summary>
    /// Data stored for a removed view of the rendered document is cleaned up.
    /// </summary>
    private void CadViews_OnViewRemoved(object? sender, ViewRemovedEventArgs e)
    {
        if (_embeddedEltadorViewsProvider is null
            || !ReferenceEquals(e.View.Document, _rendererDocumentObserver.Source))
        {
            return;
        }

        e.AddAwaitedTask(ObserveFault(UpdateViewsDataAsync()));
    }

    /// <summary>
    /// A view's link to a visual preset is only reported while the preset exists, so a change of
    /// the presets changes the views' data.
    /// </summary>
    private void VisualSettingsManager_OnAllPresetsChanged(object? sender, PropertyChangedEventArgs e)
    {
        RaiseEltadorViewsDataChanged();
    }

    private async Task ObserveFault(Task task)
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
