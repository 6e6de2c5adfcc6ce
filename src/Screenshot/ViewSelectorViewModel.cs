/*
 * Keeps the list of CAD views offered for selection, grouped per document, with a three-state
 * select-all over the groups. Document events and view additions or removals queue full refreshes
 * behind ViewUpdateTask, while a single view change only notifies that view's cached model. Each
 * refresh clears Views, reads views of valid documents, sorts them by document name then view
 * name, and reuses models from a cache keyed by view. Setting Views rebuilds ViewsByDocument,
 * which re-raises AllSelected.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

using Eltador.Cad.Documents;
using Eltador.Cad.Views;
using Eltador.Comparers;
using Eltador.Core;
using Eltador.EltadorSettings;
using Eltador.EltadorSettings.Localization;
using Eltador.ViewModels.ViewManagement;

namespace Eltador.ViewModels.Screenshot
{
    public sealed class ViewSelectorViewModel
        : ObservableObject,
            IWeakSubscriptionLifetime,
            IDisposable
    {
        private readonly IEltadorViewDataManager _eltadorViewDataManager;
        private readonly ILanguagesProvider _languagesProvider;
        private readonly ICadDocuments _documents;
        private readonly ICadViews _cadViews;
        private readonly CadViewsProvider _cadViewsProvider;
        private readonly VisualSettingsManager _visualSettingsManager;
        private readonly PerspectiveViewsProvider _perspectiveViewsProvider;

        private IReadOnlyCollection<ViewItemRenderingViewModel> _views;
        public IReadOnlyCollection<ViewItemRenderingViewModel> Views
        {
            get => _views;
            private set
            {
                if (SetProperty(ref _views, value))
                {
                    // A null Views yields a null ViewsByDocument. GroupBy keeps first-occurrence
                    // order, so groups follow the refresh's document-name sort and views stay in
                    // name order. Each group gets a fresh DocumentViewsViewModel over a copied
                    // list.
                    ViewsByDocument = Views?
                        .GroupBy(v => v.Document)
                        .Select(g =>
                        {
                            var values = new List<ViewItemRenderingViewModel>();
                            values.AddRange(g);
                            return new DocumentViewsViewModel(new ObservableList<ViewItemRenderingViewModel>(values));
                        })
                        .ToArray();
                }
            }
        }

        /// <summary>
        /// Entries are only added in this class, so a view that reappears in a later refresh gets
        /// its earlier model and whatever state it holds.
        /// </summary>
        private readonly Dictionary<ICadView, ViewItemRenderingViewModel> _viewCache = new Dictionary<ICadView, ViewItemRenderingViewModel>();
        private IReadOnlyCollection<DocumentViewsViewModel> _viewsByDocument = Array.Empty<DocumentViewsViewModel>();

        public IReadOnlyCollection<DocumentViewsViewModel> ViewsByDocument
        {
            get => _viewsByDocument;
            private set
            {
                SetProperty(ref _viewsByDocument, value);
                // Raised even when the value did not change, since AllSelected is computed from
                // the groups.
                RaisePropertyChanged(nameof(AllSelected));
            }
        }

        public bool? AllSelected
        {
            get
            {
                // Null means mixed selection. The check also returns null when there are no
                // groups, since then the distinct count is 0 rather than 1. With ViewsByDocument
                // null, as it is during a refresh, it also returns null.
                if (ViewsByDocument?.DistinctBy(v => v.IsSelected).Count() != 1)
                    return null;

                // Reached only when every group shares one IsSelected value, so the first group
                // speaks for all; e.g. three groups all false gives false.
                return ViewsByDocument.First().IsSelected;
            }
            set
            {
                // Null, the mixed state, changes no group, yet the notification below still fires
                // so listeners re-read the computed value.
                if (value.HasValue)
                {
                    ViewsByDocument?.ForEach(v => v.IsSelected = value.Value);
                }

                RaisePropertyChanged(nameof(AllSelected));
            }
        }

        public Task ViewUpdateTask { get; private set; }

        public event EventHandler Terminated;

        public ViewSelectorViewModel(
            IEltadorViewDataManager eltadorViewDataManager,
            ILanguagesProvider languagesProvider,
            ICadDocuments documents,
            ICadViews cadViews,
            CadViewsProvider cadViewsProvider,
            VisualSettingsManager visualSettingsManager,
            PerspectiveViewsProvider perspectiveViewsProvider)
        {
            _eltadorViewDataManager = eltadorViewDataManager;
            _languagesProvider = languagesProvider;
            _documents = documents;
            _cadViews = cadViews;
            _cadViewsProvider = cadViewsProvider;
            _visualSettingsManager = visualSettingsManager;
            _perspectiveViewsProvider = perspectiveViewsProvider;

            // Each subscription passes this object as its lifetime, whose Terminated event Dispose
            // raises, plus a lambda that detaches the handler from its source.
            _documents.DocumentAccessChanged += WeakEventHandler.Build<DocumentAccessChangedEventArgs>(
                OnRefreshViewListEvent,
                this,
                h => _documents.DocumentAccessChanged -= h);

            _documents.DocumentOpened += WeakEventHandler.Build<DocumentOpenedEventArgs>(
                OnRefreshViewListEvent,
                this,
                h => _documents.DocumentOpened -= h);

            _documents.DocumentRenamed += WeakEventHandler.Build<DocumentRenamedEventArgs>(
                OnRefreshViewListEvent,
                this,
                h => _documents.DocumentRenamed -= h);

            _documents.DocumentClosed += WeakEventHandler.Build<DocumentClosedEventArgs>(
                OnRefreshViewListEvent,
                this,
                h => _documents.DocumentClosed -= h);

            _cadViews.ViewAdded += WeakEventHandler.Build<ViewAddedEventArgs>(
                OnRefreshViewListEvent,
                this,
                h => _cadViews.ViewAdded -= h);

            // The one event that does not rebuild the list; it goes to the cached model only.
            _cadViews.ViewChanged += WeakEventHandler.Build<ViewChangedEventArgs>(
                CadViews_OnViewChanged,
                this,
                h => _cadViews.ViewChanged -= h);

            _cadViews.ViewRemoved += WeakEventHandler.Build<ViewRemovedEventArgs>(
                OnRefreshViewListEvent,
                this,
                h => _cadViews.ViewRemoved -= h);

            PropertyChangedWeakEventManager.AddHandler(
                _visualSettingsManager,
                new PropertyChangedEventHandler(VisualSettingsManager_OnAllPresetsChanged),
                this,
                new[] { nameof(VisualSettingsManager.AllPresets) });

            // Runs on the thread pool, so the constructor returns before Views is filled; until
            // then Views is null and ViewsByDocument empty.
            ViewUpdateTask = Task.Run(() => RefreshViewListAsync());
        }

        public void OnChanged() => RaisePropertyChanged(nameof(AllSelected));

        /// <summary>
        /// Views is null while a refresh runs, so a preset change arriving then updates no view
        /// model.
        /// </summary>
        private void VisualSettingsManager_OnAllPresetsChanged(object sender, EventArgs e) => Views?.ForEach(vm => vm.IsLinkedToPreset = _eltadorViewDataManager.GetLinkedPreset(vm.View).HasValue);

        private void OnRefreshViewListEvent(object sender, AsyncEventArgs e)
        {
            // Queues a new refresh after the one before it, so refreshes run one at a time, and
            // updates the projection state once the refreshed views are assigned.
            ViewUpdateTask = (ViewUpdateTask ?? Task.CompletedTask).ContinueWith(async _ =>
            {
                await RefreshViewListAsync();
                _perspectiveViewsProvider.UpdateViewsProjectionState(Views);
            }, TaskScheduler.Default).Unwrap();
            // The task handed over also covers every refresh queued before this one.
            e.AddAwaitedTask(ViewUpdateTask);
        }

        private void CadViews_OnViewChanged(object sender, ViewChangedEventArgs e)
        {
            // Only views a refresh has already seen are notified; others wait for the next
            // refresh. The projection update gets the whole Views list, which is null while a
            // refresh runs.
            if (_viewCache.TryGetValue(e.View, out var vm))
            {
                vm.OnChanged();
                _perspectiveViewsProvider.UpdateViewsProjectionState(Views);
            }
        }

        /// <summary>
        /// Returns the views sharing the document of the given item or group; any other object,
        /// null included, gives every view, and while Views is null the result is empty.
        /// </summary>
        public IEnumerable<ViewItemRenderingViewModel> GetViews(object viewModel)
        {
            ICadDocument document;
            switch (viewModel)
            {
                case ViewItemRenderingViewModel viewItem:
                    document = viewItem.Document;
                    break;
                case DocumentViewsViewModel viewModelDocument:
                    document = viewModelDocument.Document;
                    break;
                default:
                    return Views ?? Array.Empty<ViewItemRenderingViewModel>();
            }
            // ICadDocument is an interface, so == compares references.
            return (Views ?? Array.Empty<ViewItemRenderingViewModel>()).Where(s => s.Document == document);
        }

        private async Task RefreshViewListAsync()
        {
            // Clearing first also sets ViewsByDocument to null, so during the refresh AllSelected
            // reads null and GetViews returns nothing.
            Views = default;
            var result = new List<ViewItemRenderingViewModel>();
            var comparer = new AlphaNumericalComparer(_languagesProvider.ActiveLanguage, false);
            // Views of documents that fail IsValid are dropped before sorting by the active
            // language's comparer.
            var cadViews = (await _cadViewsProvider.GetViewsAsync())
                .Where(v => v.Document.IsValid())
                .OrderBy(v => v.Document.Name, comparer)
                .ThenBy(v => v.Name, comparer);
            foreach (var cadView in cadViews)
            {
                if (!_viewCache.TryGetValue(cadView, out var model))
                {
                    // Favorite, preset-link and sun-position flags are read only when the model is
                    // created; a cached model keeps them, and only the AllPresets handler updates
                    // the preset link.
                    model = new ViewItemRenderingViewModel(cadView, _eltadorViewDataManager.IsFavoriteView(cadView), _eltadorViewDataManager.GetLinkedPreset(cadView).HasValue, _eltadorViewDataManager.HasExplicitSunPosition(cadView));
                    _viewCache[cadView] = model;
                }
                result.Add(model);
            }
            // Views was cleared to null at the start, so assigning the new list counts as a change
            // and the groups are rebuilt.
            Views = result;
        }

        public void Dispose()
        {
            // Raising Terminated is the only thing Dispose does here.
            Terminated?.Invoke(this, EventArgs.Empty);
        }
    }
}
