/*
 * Builds favourite views in the host's active document, starts the session and follows them
 * through IFavoriteViewProvider, the renderer window's scene and the renderer state. It also steps
 * through them with FavoriteViewNavigationHandler. Publishing runs asynchronously, so each stage
 * is polled before it is checked, and navigation waits for the aggregator to list the favourites.
 */
using Eltador.Integration;
using Eltador.RendererApi;
using Eltador.ViewModels.ViewManagement;
using Xunit;

namespace Eltador.ViewModels.Tests.Views;

/// <summary>The favourite views of the shown document, published to the renderer and stepped through.</summary>
public class FavoriteViewsTests : IDisposable
{
    private readonly ViewsHost _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// Adds each named view and saves it with the favourite flag set, in the order given.
    /// </summary>
    private async Task FavouriteAsync(params string[] names)
    {
        var manager = _host.Resolve<IEltadorViewDataManager>();
        foreach (var name in names)
        {
            // The camera's x is the code of the name's first letter, so "A" sits at 65, which lets
            // the test tell the views apart.
            await _host.AddViewAsync(_host.ActiveDocument, name, x: name[0]);
            await manager.SaveViewDataAsync(_host.ActiveDocument, name, null!, null!, true, null!);
        }
    }

    [Fact]
    public async Task PublishesTheFavouriteViewsSortedByNameToTheRenderer()
    {
        // Added in reverse so that the published order can only come from sorting by name.
        await FavouriteAsync("B", "A");
        // A view that is not a favourite must not be published.
        await _host.AddViewAsync(_host.ActiveDocument, "Not a favourite");

        await _host.StartSessionAsync();

        var provider = _host.Resolve<IFavoriteViewProvider>();
        await ViewsHost.WaitUntilAsync(() => provider.FavoriteViews.Length == 2, "two favourite views");
        Assert.Equal(["A", "B"], provider.FavoriteViews.Select(v => v.Name));
        // 'A' is 65, so the first published view's camera x must be 65 to 3 decimals.
        Assert.Equal((float)'A', provider.FavoriteViews[0].Params.Camera.Position.x, 3);
        var window = _host.Resolve<Eltador.ViewModels.Renderer.RendererWindowViewModel>();
        // The views first reach the window's scene and only then the renderer.
        await ViewsHost.WaitUntilAsync(() => window.Scene?.Views.Length == 2, "the scene's views");
        // The scene's next renderer update sends them to the renderer.
        var renderer = _host.Resolve<EltadorInstance>().State;
        await ViewsHost.WaitUntilAsync(() => renderer.Views.Count == 2, "the renderer's views");
        Assert.Equal(["A", "B"], renderer.Views.Select(v => v.Name));
    }

    [Fact]
    public async Task UnfavouritingAViewRemovesItFromThePublishedList()
    {
        await FavouriteAsync("A", "B");
        await _host.StartSessionAsync();
        var renderer = _host.Resolve<EltadorInstance>().State;
        await ViewsHost.WaitUntilAsync(() => renderer.Views.Count == 2, "the renderer's two views");
        var panel = _host.Resolve<ViewManagementPanelViewModel>();
        await ViewsHost.WaitUntilAsync(() => panel.ViewsByDocument.Count == 1, "the document's views");

        // The user turns the favourite off in the view editor and saves.
        await panel.StartEditingAsync(panel.ViewsByDocument.Single().Items.Single(i => i.Name == "A"));
        panel.EditingView!.IsFavorite = false;
        // The save must give back an empty collection before the lists are checked.
        Assert.Empty(await panel.SaveViewAsync(panel.EditingView));

        var provider = _host.Resolve<IFavoriteViewProvider>();
        await ViewsHost.WaitUntilAsync(() => provider.FavoriteViews.Length == 1, "one favourite view");
        await ViewsHost.WaitUntilAsync(() => renderer.Views.Count == 1, "the renderer's one view");
        Assert.Equal("B", renderer.Views[0].Name);
    }

    [Fact]
    public async Task StepsThroughTheFavouriteViewsAndWrapsAround()
    {
        await FavouriteAsync("A", "B", "C");
        await _host.StartSessionAsync();
        var navigation = _host.Resolve<FavoriteViewNavigationHandler>();
        var viewport = _host.Resolve<IViewportContextProvider>();
        var aggregator = _host.Resolve<ViewItemViewModelAggregator>();
        // Navigating before the three favourites are listed would find fewer to step through.
        await ViewsHost.WaitUntilAsync(() => aggregator.FavoritedViews?.Count == 3, "three favourites");

        // No view shown yet: the first favourite.
        await navigation.NavigateToNextFavoriteViewAsync();
        Assert.Equal("A", viewport.Context?.View?.Name);
        // Going back from the first favourite wraps around to the last, "C".
        await navigation.NavigateToPreviousFavoriteViewAsync();
        Assert.Equal("C", viewport.Context?.View?.Name);
        await navigation.NavigateToNextFavoriteViewAsync();
        Assert.Equal("A", viewport.Context?.View?.Name);
        // After the wrap the next one continues in order, to "B".
        await navigation.NavigateToNextFavoriteViewAsync();
        Assert.Equal("B", viewport.Context?.View?.Name);
    }

    [Fact]
    public async Task ResumesFromTheLastFavouriteAfterANonFavouriteViewWasShown()
    {
        await FavouriteAsync("A", "B", "C");
        await _host.AddViewAsync(_host.ActiveDocument, "Other");
        await _host.StartSessionAsync();
        var navigation = _host.Resolve<FavoriteViewNavigationHandler>();
        var viewport = _host.Resolve<IViewportContextProvider>();
        var aggregator = _host.Resolve<ViewItemViewModelAggregator>();
        await ViewsHost.WaitUntilAsync(() => aggregator.FavoritedViews?.Count == 3, "three favourites");
        var panel = _host.Resolve<ViewManagementPanelViewModel>();
        await ViewsHost.WaitUntilAsync(() => panel.ViewsByDocument.Count == 1, "the document's views");

        await navigation.NavigateToNextFavoriteViewAsync();
        await navigation.NavigateToNextFavoriteViewAsync();
        Assert.Equal("B", viewport.Context?.View?.Name);
        // The user jumps to a view that is not a favourite.
        panel.SelectView(panel.ViewsByDocument.Single().Items.Single(i => i.Name == "Other"));
        await panel.ExportSelectedViewAsync();
        Assert.Equal("Other", viewport.Context?.View?.Name);

        // The next favourite follows the last one shown, "B", rather than starting again at "A".
        await navigation.NavigateToNextFavoriteViewAsync();
        Assert.Equal("C", viewport.Context?.View?.Name);
    }
}
