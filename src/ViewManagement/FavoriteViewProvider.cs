/*
 * Keeps a per-document cache of camera and sun data for favourite CAD views and publishes the
 * rendered document's favourites as a name-sorted FavoriteViews array, raising PropertyChanged
 * when that array changes. CAD document and view events, Eltador view-data changes and the
 * constructor all feed handlers that first take a single-slot semaphore, so cache edits and list
 * rebuilds run one at a time. Each handler refreshes or drops cache entries, then calls
 * UpdateFavoriteViews, which filters the cache to the rendered document and converts each entry to
 * scene parameters. Entries can stay cached with IsFavorite false, so the rebuild filters on that
 * flag.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Eltador.Cad;
using Eltador.Cad.Documents;
using Eltador.Cad.Views;
using Eltador.Comparers;
using Eltador.EltadorSettings.Localization;
using Eltador.Renderer;
using Eltador.RendererApi;
using static Eltador.SceneModel.Scene;
using Eltador.ViewModels.EltadorViews;

namespace Eltador.ViewModels.ViewManagement;

public sealed partial class FavoriteViewProvider : IFavoriteViewProvider, INotifyPropertyChanged
{
    /// <summary>
    /// Cached snapshot of one view's camera and sun. IsFavorite is settable so a later re-check can
    /// flip it without reading the view again.
    /// </summary>
    private sealed class ViewData
    {
        public Camera Camera { get; init; }

        public SunPosition? SunPosition { get; init; }

        public bool IsFavorite { get; set; }

        /// <summary>
        /// A view without a sun position yields time parameters with SUN_MODE_INVALID and all other
        /// time fields left at their defaults.
        /// </summary>
        public SceneParams GetSceneParams()
        {
            return new SceneParams
            {
                Camera = CameraConverter.ToCameraParams(Camera),
                Time =
                    SunPosition != null
                        ? SunPositionConverter.ToSunAndLocationSettings(SunPosition).ToSceneTimeParams()
                        : new SceneTimeParams
                        {
                            SunMode = EltadorAPI.SunMode.SUN_MODE_INVALID,
                        },
            };
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ImmutableArray<View> FavoriteViews
    {
        get => _favoriteViews;
        private set
        {
            // ImmutableArray supports structural equality, so a list that is equal element by
            // element is ignored and raises no event.
            if (StructuralComparisons.StructuralEqualityComparer.Equals(_favoriteViews, value))
            {
                return;
            }

            _logger.LogDebug($"FavoriteViews changed. Count: {value.Length}");

            _favoriteViews = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FavoriteViews)));
        }
    }

    private readonly IEltadorViewDataManager _eltadorViewDataManager;
    private readonly IRendererActiveDocumentObserver _activeDocumentObserver;
    private readonly ICadDocuments _documents;
    private readonly ICadViews _views;
    private readonly ILanguagesProvider _languagesProvider;
    private readonly ILogger _logger;

    /// <summary>
    /// May hold views of several documents. An entry stays until its document closes, the view is
    /// removed, or a change arrives while its document is not the rendered one.
    /// </summary>
    private readonly Dictionary<ICadView, ViewData> _cachedViews = [];
    /// <summary>
    /// Count of one: every handler that touches _cachedViews waits on this and releases it in
    /// finally, so the awaited CAD reads inside one handler never interleave with another handler's
    /// edits.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1);

    private ImmutableArray<View> _favoriteViews = ImmutableArray<View>.Empty;

    public FavoriteViewProvider(
        IEltadorViewDataManager eltadorViewDataManager,
        IRendererActiveDocumentObserver activeDocumentObserver,
        ICadDocuments documents,
        ICadViews views,
        ILanguagesProvider languagesProvider,
        ILogger logger)
    {
        _eltadorViewDataManager = eltadorViewDataManager;
        _activeDocumentObserver = activeDocumentObserver;
        _documents = documents;
        _views = views;
        _languagesProvider = languagesProvider;
        _logger = logger;

        BindToEvents();
        // The document already shown when this provider is created raises no change event, so its
        // favourites are loaded here.
        _ = LogFaultsAsync(OnRenderedDocumentChangedAsync(_activeDocumentObserver.Source));
    }

    private void BindToEvents()
    {
        _eltadorViewDataManager.EltadorViewsDataChanged += OnEltadorViewsDataChangedHandleExceptions;
        _activeDocumentObserver.PropertyChanged += OnRendererActiveDocumentChanged;

        _documents.DocumentClosed += (_, args) => args.AddAwaitedTask(
            OnDocumentClosedAsync(args.Document));

        // An access change reloads whichever document is currently rendered, so its favourites are
        // cached once it becomes accessible.
        _documents.DocumentAccessChanged += (_, args) => args.AddAwaitedTask(
            OnRenderedDocumentChangedAsync(_activeDocumentObserver.Source));

        _views.ViewAdded += (_, args) => args.AddAwaitedTask(
            OnViewAddedAsync(args.View));

        _views.ViewChanged += (_, args) => args.AddAwaitedTask(
            OnViewChangedAsync(args.View));

        _views.ViewRemoved += (_, args) => args.AddAwaitedTask(
            OnViewRemovedAsync(args.View));
    }

    private async Task OnEltadorViewsDataChangedAsync()
    {
        await _lock.WaitAsync();

        try
        {
            // Re-checks flags and camera or sun data for every cached view, then adds newly
            // favourited views of the rendered document. The list is rebuilt only when either step
            // reports a change.
            var viewsUpdated = await UpdateViewDataAsync(_activeDocumentObserver.Source);
            if (viewsUpdated)
            {
                UpdateFavoriteViews();
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task OnRenderedDocumentChangedAsync(ICadDocument? document)
    {
        // Closed or inaccessible documents are skipped before the lock is taken.
        if (document == null || document.IsClosed || !document.IsAccessible)
        {
            return;
        }

        await _lock.WaitAsync();

        try
        {
            // Only favourite views not yet cached are read, so existing entries keep their data.
            // The list is rebuilt even when nothing new was found, because the rendered document
            // itself may be new.
            var uncachedViews = (await _views.GetAllViewsAsync(document))
                .Where(IsUncachedFavoriteView);
            foreach (var view in uncachedViews)
            {
                _cachedViews[view] = await GetViewDataAsync(view);
            }

            UpdateFavoriteViews();
        }
        finally
        {
            _lock.Release();
        }
    }

    private bool IsUncachedFavoriteView(ICadView view) =>
        !_cachedViews.ContainsKey(view) && _eltadorViewDataManager.IsFavoriteView(view);

    private async Task OnDocumentClosedAsync(ICadDocument document)
    {
        await _lock.WaitAsync();

        try
        {
            // Matching keys are copied into a list first, so the removals run over that list
            // rather than the live key collection. The favourites list is not rebuilt here.
            var removedViews = _cachedViews.Keys.Where(x => x.Document == document).ToList();
            foreach (var view in removedViews)
            {
                _cachedViews.Remove(view);
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task OnViewAddedAsync(ICadView view)
    {
        await _lock.WaitAsync();
        try
        {
            // Views added to any document other than the rendered one are not cached by this
            // handler.
            if (view.Document != _activeDocumentObserver.Source)
            {
                return;
            }

            if (_eltadorViewDataManager.IsFavoriteView(view))
            {
                _cachedViews[view] = await GetViewDataAsync(view);
                UpdateFavoriteViews();
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task OnViewChangedAsync(ICadView view)
    {
        await _lock.WaitAsync();

        try
        {
            if (view.Document != _activeDocumentObserver.Source)
            {
                // A change to a view outside the rendered document drops its entry so stale data
                // is not kept. The list only shows the rendered document, so it needs no rebuild.
                _cachedViews.Remove(view);
                return;
            }

            if (_eltadorViewDataManager.IsFavoriteView(view))
            {
                _cachedViews[view] = await GetViewDataAsync(view);
                UpdateFavoriteViews();
            }
            else if (_cachedViews.TryGetValue(view, out var cachedViewData))
            {
                // A view that stopped being a favourite loses its entry. The list is rebuilt only
                // if the entry was still flagged favourite, since only such entries appear in it.
                _cachedViews.Remove(view);

                if (cachedViewData.IsFavorite)
                {
                    UpdateFavoriteViews();
                }
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task OnViewRemovedAsync(ICadView view)
    {
        await _lock.WaitAsync();

        try
        {
            if (_cachedViews.TryGetValue(view, out var cachedViewData))
            {
                _cachedViews.Remove(view);

                // The list is rebuilt only when the removed view belonged to the rendered document
                // and was shown as a favourite.
                if (view.Document == _activeDocumentObserver.Source && cachedViewData.IsFavorite)
                {
                    UpdateFavoriteViews();
                }
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task<ViewData> GetViewDataAsync(ICadView view)
    {
        // Reads the camera and then the sun position, one after the other. Entries built here are
        // always marked favourite.
        return new ViewData
        {
            Camera = await view.GetCameraAsync(),
            SunPosition = await GetSunPositionAsync(view),
            IsFavorite = true,
        };
    }

    private async Task<SunPosition> GetSunPositionAsync(ICadView view)
    {
        // A sun position stored in the Eltador view data takes precedence over the one the CAD
        // view reports.
        if (_eltadorViewDataManager.TryGetSunPosition(view, out var eltadorSunPosition))
        {
            // EltadorSunPosition actually serves a CadSunPosition object
            // for compatibility with the current and future CAD implementations.
            return eltadorSunPosition.ToCadSunPosition();
        }

        // This process allows us to account for default sun positions with 
        // CADs that do not support saving sun positions with a path to the Eltador Sun Position
        return await view.GetSunPositionAsync();
    }

    private void UpdateFavoriteViews()
    {
        var renderedDocument = _activeDocumentObserver.Source;
        // With no rendered document, or one that is not accessible, the previous list is left as
        // it is.
        if (renderedDocument?.IsAccessible != true)
        {
            return;
        }

        var sortComparer = new AlphaNumericalComparer(_languagesProvider.ActiveLanguage, false);
        // Keeps only entries of the rendered document that are still flagged favourite and orders
        // them by view name with a comparer for the active language. Assigning through the setter
        // means an unchanged result raises no event.
        FavoriteViews = _cachedViews
            .Where(x => x.Key.Document == renderedDocument && x.Value.IsFavorite)
            .OrderBy(pair => pair.Key.Name, sortComparer)
            .Select((pair, index) => new View(pair.Key.Name, pair.Value.GetSceneParams()))
            .ToImmutableArray();
    }

    /// <summary>
    /// Updates the favorite state of the cached views and adds newly favorited views
    /// </summary>
    /// <param name="document"></param>
    private async Task<bool> UpdateViewDataAsync(
        ICadDocument? document)
    {
        var viewsUpdated = await UpdateFavoriteStatesAsync(document);
        // States are refreshed before additions, so entries added in this pass are not read twice.
        // The result is true if either step changed anything.
        return (await AddFavoriteViewsAsync(document)) | viewsUpdated;
    }

    private async Task<bool> UpdateFavoriteStatesAsync(ICadDocument? cadDocument)
    {
        var anyViewsUpdated = false;
        foreach (var (cadView, cachedViewData) in _cachedViews)
        {
            var isFavorite = _eltadorViewDataManager.IsFavoriteView(cadView);
            // A flag flip counts as a change only for views of the given document, but the new
            // flag is stored for every cached view.
            if (isFavorite != cachedViewData.IsFavorite && cadView.Document == cadDocument)
            {
                anyViewsUpdated = true;
            }

            cachedViewData.IsFavorite = isFavorite;

            // Non-favourites keep their entry with IsFavorite false and are not read again.
            if (!isFavorite)
            {
                continue;
            }

            // Fresh data is compared through the converted scene parameters. The entry is
            // replaced, and a change reported, only when those parameters differ.
            var viewData = await GetViewDataAsync(cadView);
            SceneParams newSceneParams = viewData.GetSceneParams();
            SceneParams cachedSceneParams = cachedViewData.GetSceneParams();

            if (!newSceneParams.Equals(cachedSceneParams))
            {
                _cachedViews[cadView] = viewData;
                anyViewsUpdated = true;
            }
        }

        return anyViewsUpdated;
    }

    private async Task<bool> AddFavoriteViewsAsync(ICadDocument? document)
    {
        var anyViewAdded = false;
        // Views already cached are skipped, favourite or not. A cached entry that becomes a
        // favourite again is handled by the state pass instead.
        var cadViews = (await _views.GetAllViewsAsync(document)).Where(v => !_cachedViews.ContainsKey(v));
        foreach (var cadView in cadViews)
        {
            if (_eltadorViewDataManager.IsFavoriteView(cadView))
            {
                _cachedViews[cadView] = await GetViewDataAsync(cadView);
                anyViewAdded = true;
            }
        }

        return anyViewAdded;
    }
}
