/*
 * Builds the per-document view groups and the favorite list for all open CAD documents, and
 * rebuilds both whenever documents, views, the renderer's active document or per-view data change.
 * Every trigger funnels into OnUpdateAggregationRequiredAsync, which uses a shared counter so only
 * one rebuild runs at a time and requests arriving mid-rebuild collapse into one extra pass.
 * UpdateAggregationAsync fetches the views, groups and sorts them, builds an item per view and
 * publishes both collections through SetProperty. Group expansion state lives in a static
 * dictionary keyed by file path, so it survives rebuilds and new aggregator instances.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Eltador.Cad.Documents;
using Eltador.Cad.Views;
using Eltador.Comparers;
using Eltador.EltadorSettings.Localization;
using Eltador.Renderer;
using static Eltador.RendererApi.EltadorAPI;
using Eltador.ViewModels.EltadorViews;

namespace Eltador.ViewModels.ViewManagement
{
    public class ViewItemViewModelAggregator : ObservableObject
    {
        /// <summary>
        /// Shared by all instances and keyed by document file path; a path with no entry is treated
        /// as expanded.
        /// </summary>
        private static readonly Dictionary<string, bool> ViewsByDocumentExpandedStates = [];

        public ViewItemViewModelAggregator(CadViewsProvider documentViewsProvider,
                                           ICadDocuments documents,
                                           IRendererActiveDocumentObserver rendererActiveDocumentObserver,
                                           IEltadorViewDataManager eltadorViewDataManager,
                                           ILanguagesProvider languagesProvider)
        {
            _documentViewsProvider = documentViewsProvider;
            _rendererActiveDocumentObserver = rendererActiveDocumentObserver;
            _eltadorViewDataManager = eltadorViewDataManager;
            // Built once, so all sorting uses the language active when the aggregator was created.
            _alphaNumericalComparer = new(languagesProvider.ActiveLanguage, false);

            // Each subscription is weak and receives a lambda that detaches it from its source.
            documents.DocumentAccessChanged += WeakEventHandler.Build<DocumentAccessChangedEventArgs>(OnUpdateAggregationEvent, this, h => documents.DocumentAccessChanged -= h);
            documentViewsProvider.ViewsChanged += WeakEventHandler.Build(OnUpdateAggregationEvent, this, h => documentViewsProvider.ViewsChanged -= h);
            PropertyChangedWeakEventManager.AddHandler(rendererActiveDocumentObserver, OnUpdateAggregationEvent, this, nameof(rendererActiveDocumentObserver.Source));
            eltadorViewDataManager.EltadorViewsDataChanged += WeakEventHandler.Build(OnUpdateAggregationEvent, this, h => eltadorViewDataManager.EltadorViewsDataChanged -= h);
            PropertyChangedWeakEventManager.AddHandler(eltadorViewDataManager, EltadorViewDataManager_OnIsEditingOperationInProgressChanged, this, nameof(eltadorViewDataManager.IsEditingOperationInProgress));

            // Initial population is started without awaiting; its task is discarded.
            _ = OnUpdateAggregationRequiredAsync();
        }

        private readonly CadViewsProvider _documentViewsProvider;
        private readonly IRendererActiveDocumentObserver _rendererActiveDocumentObserver;
        private readonly IEltadorViewDataManager _eltadorViewDataManager;
        private readonly AlphaNumericalComparer _alphaNumericalComparer;
        /// <summary>
        /// 0 means idle, 1 means a rebuild is running, and higher values mean more requests arrived
        /// during that rebuild.
        /// </summary>
        private int _updatesRequested;

        private IReadOnlyCollection<DocumentViewsGroup> _viewsByDocument;

        public IReadOnlyCollection<DocumentViewsGroup> ViewsByDocument
        {
            get => _viewsByDocument;
            private set
            {
                SetProperty(ref _viewsByDocument, value);
            }
        }

        private IReadOnlyCollection<ViewItemViewModel> _favoritedViews;

        public IReadOnlyCollection<ViewItemViewModel> FavoritedViews
        {
            get => _favoritedViews;
            private set
            {
                SetProperty(ref _favoritedViews, value);
            }
        }

        private void EltadorViewDataManager_OnIsEditingOperationInProgressChanged(object sender, System.EventArgs e)
        {
            // Acts only when editing has just ended, reissuing any request that was dropped while
            // it ran.
            if (!_eltadorViewDataManager.IsEditingOperationInProgress)
            {
                // Update aggregation afterwards, as possible edits
                // for example on the linked presets could have been ignored.
                _ = OnUpdateAggregationRequiredAsync();
            }
        }

        /// <summary>
        /// Handles change events on a non UI thread
        /// </summary>
        private void OnUpdateAggregationEvent(object sender, AsyncEventArgs e)
        {
            // Hands the rebuild task to the event args so the raiser can await it.
            e.AddAwaitedTask(OnUpdateAggregationRequiredAsync());
        }

        /// <summary>
        /// Handles change events on a non UI thread
        /// </summary>
        private void OnUpdateAggregationEvent(object sender, System.EventArgs e)
        {
            _ = OnUpdateAggregationRequiredAsync();
        }

        private async Task OnUpdateAggregationRequiredAsync()
        {
            // The request is dropped rather than queued; the IsEditingOperationInProgress handler
            // triggers a fresh one once editing finishes.
            if (_eltadorViewDataManager.IsEditingOperationInProgress)
            {
                // Update aggregation after the editing operation is completed,
                // because CADManager is in a weird state and may return incorrect data.
                return;
            }

            // Trace: the first caller raises 0 to 1 and runs the loop; a caller arriving
            // mid-rebuild raises it to 2 and returns at once; after the rebuild the decrement
            // gives 1, so the loop runs again; the next decrement gives 0 and the loop exits.
            if (Interlocked.Increment(ref _updatesRequested) == 1)
            {
                do
                {
                    try
                    {
                        // Resetting to 1 folds any number of pending requests into a single extra
                        // pass.
                        Interlocked.Exchange(ref _updatesRequested, 1);
                        await UpdateAggregationAsync();
                    }
                    catch
                    {
                        // Reset in case of exception
                        Interlocked.Exchange(ref _updatesRequested, 0);
                        // The counter reset lets the next request start a new rebuild; the
                        // exception still reaches whoever awaits this task.
                        throw;
                    }
                } while (Interlocked.Decrement(ref _updatesRequested) > 0);
            }
        }

        private async Task UpdateAggregationAsync()
        {
            // Clearing first raises change notifications, so the old lists are not shown while the
            // rebuild awaits.
            ViewsByDocument = null;
            FavoritedViews = null;

            var viewsByDocument = new Dictionary<ICadDocument, DocumentViewsGroup>();
            var favoritedViews = new List<ViewItemViewModel>();
            var documentViews = await _documentViewsProvider.GetViewsAsync();

            var groupedViews = documentViews.GroupBy(v => v.Document);
            // Documents failing IsValid are skipped entirely; this ordering only affects the
            // favorite list, since groups are re-sorted by project name at the end.
            foreach (var views in groupedViews.Where(g => g.Key.IsValid()).OrderBy(g => g.Key.Name, _alphaNumericalComparer))
            {
                var viewsArray = views.OrderBy(s => s.Name, _alphaNumericalComparer).ToArray();

                // Duplicates are checked within one document only, so equal names in different
                // documents are not flagged.
                var viewsWithDuplicateNames = new HashSet<ICadView>(GetViewsWithDuplicateNames(viewsArray));

                var viewItems = new List<ViewItemViewModel>();
                foreach (var view in viewsArray)
                {
                    var linkedPreset = _eltadorViewDataManager.GetLinkedPreset(view);
                    var linkedLightPreset = _eltadorViewDataManager.GetLinkedLightPreset(view);

                    TimeData? sunPosition = null;
                    if (_eltadorViewDataManager.TryGetSunPosition(view, out var viewSunPosition))
                    {
                        sunPosition = viewSunPosition.ToTimeData();
                    }

                    // Views are editable only when their document is the renderer's current source
                    // and is valid and supports embedded data; the item constructor additionally
                    // disables duplicates.
                    var hasActiveView = _rendererActiveDocumentObserver.Source is not null
                                        && _rendererActiveDocumentObserver.Source == view.Document
                                        && view.Document.IsValidAndSupportsEmbeddedData();

                    var isFavorite = _eltadorViewDataManager.IsFavoriteView(view);
                    var viewItemViewModel = new ViewItemViewModel(view,
                        hasActiveView,
                        viewsWithDuplicateNames.Contains(view),
                        isFavorite,
                        linkedPreset,
                        linkedLightPreset,
                        sunPosition);
                    viewItems.Add(viewItemViewModel);

                    if (isFavorite)
                    {
                        // Favorites gather across all documents in document order, then view-name
                        // order.
                        favoritedViews.Add(viewItemViewModel);
                    }
                }

                // Restores the stored expansion state by file path, defaulting to expanded.
                var documentViewsGroup = new DocumentViewsGroup(
                    views.Key,
                    viewItems,
                    ViewsByDocumentExpandedStates.GetValueOrDefault(views.Key.Filepath, true));

                viewsByDocument.Add(views.Key, documentViewsGroup);
            }

            // Ensure that the active document is visible
            if (_rendererActiveDocumentObserver.Source is { } doc
                && !viewsByDocument.ContainsKey(doc))
            {
                var documentViewsGroup = new DocumentViewsGroup(
                    doc,
                    [],
                    ViewsByDocumentExpandedStates.GetValueOrDefault(doc.Filepath, true));

                viewsByDocument.Add(doc, documentViewsGroup);
            }

            // Each rebuild creates new groups, so the expansion handler is attached to every one
            // of them.
            foreach (var documentViewsGroup in viewsByDocument.Values)
            {
                // Save the group expanded state on a static dictionary so it's preserved
                PropertyChangedWeakEventManager.AddHandler(documentViewsGroup, OnGroupIsExpandedChanged, this, nameof(documentViewsGroup.IsExpanded));
            }

            // Final group order is by project name, and both lists are published as arrays.
            ViewsByDocument = viewsByDocument.Values.OrderBy(v => v.ProjectName, _alphaNumericalComparer).ToArray();
            FavoritedViews = favoritedViews.ToArray();
        }

        /// <summary>
        /// Static so it writes only to the shared dictionary, keyed by the group's document file
        /// path.
        /// </summary>
        private static void OnGroupIsExpandedChanged(object sender, PropertyChangedEventArgs e)
        {
            var documentViewsGroup = (DocumentViewsGroup)sender;
            ViewsByDocumentExpandedStates[documentViewsGroup.Document.Filepath] = documentViewsGroup.IsExpanded;
        }

        /// <summary>
        /// Names are grouped with default string equality, so case matters; every view in a group
        /// of two or more is returned, e.g. names "A", "A", "B" yield both "A" views.
        /// </summary>
        private static IEnumerable<ICadView> GetViewsWithDuplicateNames(IEnumerable<ICadView> views)
        {
            return views
                .GroupBy(view => view.Name)
                .Where(viewGroup => viewGroup.Count() > 1)
                .SelectMany(viewGroup => viewGroup);
        }

        /// <summary>
        /// A null or empty query matches everything; otherwise it is a case-insensitive
        /// invariant-culture substring test, e.g. name "Kitchen North" with query "north" passes.
        /// </summary>
        public static bool ViewPassesQueryFilter(string name, string query)
        {
            return string.IsNullOrEmpty(query) || name.IndexOf(query, System.StringComparison.InvariantCultureIgnoreCase) > -1;
        }
    }
}
