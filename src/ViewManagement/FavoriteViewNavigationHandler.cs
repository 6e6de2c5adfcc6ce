using System;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Eltador.Cad.Views;
using Eltador.Integration;
using Eltador.Renderer;

namespace Eltador.ViewModels.ViewManagement;

/// <summary>
/// Steps a viewport through the favourite views in a cycle, exporting one view per step and
/// wrapping at either end of the list.
/// </summary>
public sealed class FavoriteViewNavigationHandler
{
    private enum NavigationDirection
    {
        Forwards,
        Backwards,
    }

    private readonly IRendererActiveDocumentObserver _rendererActiveDocumentObserver;
    private readonly ViewItemViewModelAggregator _viewsAggregator;
    private readonly IViewportContextProvider _viewportContextProvider;
    private readonly IViewExportManager _viewExportManager;
    private readonly Lock _beginNavigationLock = new();

    private ICadView? _lastExportedFavoriteView;

    // Current structural order of favorite views
    // This is updated every time the favorite view aggregator changes
    private ImmutableArray<ICadView> _favoriteViews;

    // Update in progress or completed task for a single navigation step
    // Navigation requests made while a step is still running
    // are coalesced into that running step
    private Task _navigateTask = Task.CompletedTask;

    /// <summary>
    /// Both subscriptions are weak, so the aggregator and the context provider do not keep this
    /// handler alive.
    /// </summary>
    public FavoriteViewNavigationHandler(
        IRendererActiveDocumentObserver rendererActiveDocumentObserver,
        ViewItemViewModelAggregator viewsAggregator,
        IViewportContextProvider viewportContextProvider,
        IViewExportManager viewExportManager)
    {
        _viewportContextProvider = viewportContextProvider;
        _rendererActiveDocumentObserver = rendererActiveDocumentObserver;
        _viewsAggregator = viewsAggregator;
        _viewExportManager = viewExportManager;

        PropertyChangedWeakEventManager.AddHandler(
            _viewsAggregator,
            (_, _) => UpdateFavoriteViews(),
            this,
            nameof(ViewItemViewModelAggregator.FavoritedViews));
        // Fills the list once up front, since the change handler only fires on later changes.
        UpdateFavoriteViews();

        PropertyChangedWeakEventManager.AddHandler(
            _viewportContextProvider,
            OnExportedViewChanged,
            this,
            nameof(IViewportContextProvider.Context));
    }

    private void UpdateFavoriteViews()
    {
        _favoriteViews = _viewsAggregator.FavoritedViews?.Select(f => (ICadView)f.View).ToImmutableArray()
                         ?? ImmutableArray<ICadView>.Empty;
    }

    /// <summary>
    /// Remembers the viewport's view only when it is a favourite, so navigation can resume from it
    /// after the viewport moves to a non-favourite view.
    /// </summary>
    private void OnExportedViewChanged(object? sender, PropertyChangedEventArgs e)
    {
        var view = _viewportContextProvider.Context?.View;
        if (view is not null && _favoriteViews.Contains(view))
        {
            _lastExportedFavoriteView = view;
        }
    }

    private bool CanAccessActiveRendererDocument()
    {
        var doc = _rendererActiveDocumentObserver.Source;
        return doc is {IsClosed: false, IsAccessible: true};
    }

    public Task NavigateToNextFavoriteViewAsync()
    {
        return GetOrStartNavigateTaskAsync(NavigationDirection.Forwards);
    }

    public Task NavigateToPreviousFavoriteViewAsync()
    {
        return GetOrStartNavigateTaskAsync(NavigationDirection.Backwards);
    }

    /// <summary>
    /// Only one step runs at a time: a call made while a step is still running gets that same task
    /// back and its direction is ignored.
    /// </summary>
    private Task GetOrStartNavigateTaskAsync(NavigationDirection direction)
    {
        using (_beginNavigationLock.EnterScope())
        {
            if (_navigateTask.IsCompleted)
            {
                _navigateTask = NavigateFavoriteViewsAsync(direction);
            }

            return _navigateTask;
        }
    }

    private async Task NavigateFavoriteViewsAsync(NavigationDirection direction)
    {
        // Takes a local copy so a list swap during the awaits below cannot change the indices
        // being used.
        var favoriteViews = _favoriteViews;
        if (!CanAccessActiveRendererDocument() || favoriteViews.Length == 0 || _viewportContextProvider.Context is null)
        {
            return;
        }

        // Falls back to the last exported favourite when the viewport has no view of its own
        // or shows a view that is not a favourite.
        var currentViewOrLast = _viewportContextProvider.Context.View is { } contextView && favoriteViews.Contains(contextView)
            ? contextView
            : _lastExportedFavoriteView;

        // We haven't exported any favorite view yet. Export the first one
        if (currentViewOrLast is null)
        {
            await ExportFavoriteViewAsync(favoriteViews[0]);
            return;
        }

        // we have only one favorite view, and we are exporting it
        // we can't get more favorite views than this without waiting
        // for the list of favorite views to change
        if (favoriteViews.Length == 1 && currentViewOrLast == favoriteViews[0])
        {
            return;
        }

        // Assumption being made - the exported view is always favorite
        var currentIndex = favoriteViews.IndexOf(currentViewOrLast);
        var targetIndex = direction == NavigationDirection.Forwards ? currentIndex + 1 : currentIndex - 1;
        ICadView targetFavoriteView;
        if (targetIndex is < 0)
        {
            // wrap around
            targetFavoriteView = favoriteViews[^1];
        }
        else if (targetIndex >= favoriteViews.Length)
        {
            // wrap around
            targetFavoriteView = favoriteViews[0];
        }
        else
        {
            targetFavoriteView = favoriteViews[targetIndex];
        }

        await ExportFavoriteViewAsync(targetFavoriteView);
    }

    private async Task ExportFavoriteViewAsync(ICadView view)
    {
        await _viewExportManager.ExportViewAsync(view);
        // Set only after the export finishes, so a failed export leaves the previous position in
        // place.
        _lastExportedFavoriteView = view;
    }
}
