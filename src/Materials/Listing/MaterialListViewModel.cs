/*
 * Keeps the searchable, name-sorted list of materials for one document in step with the entry
 * provider and the selection. Loading starts in the constructor. It fills an internal collection,
 * wraps it in a sorted then filtered view, applies any query typed so far and restores the
 * document's cached selection. Provider changes are marshalled through the dispatcher onto the
 * internal collection, and the recently-imported cache decides which rows carry the imported flag.
 * Selecting a row updates every row's flag, clears its imported mark and informs the selection
 * handler, the selection cache and listeners.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Eltador.Cad;
using Eltador.Cad.Documents;
using Eltador.Collections;

namespace Eltador.ViewModels.Materials.Listing
{
    public class MaterialListViewModel : MaterialViewModelBase, IDisposable
    {
        /// <summary>
        /// Stays null until loading finishes; the provider change handler checks it and skips
        /// updates that arrive earlier.
        /// </summary>
        private ObservableCollection<MaterialEntry> _internalEntryCollection;
        private FilteredObservableCollectionView<MaterialEntry> _materialEntries;
        private string? _queryText;

        private readonly IMaterialEntrySelectionHandler _materialSelectionHandler;
        private readonly ILogger _logger;
        private readonly IDispatcher _dispatcher;
        private readonly IMaterialEntryProvider _materialEntryProvider;
        private readonly ISelectedMaterialCache _selectedMaterialCache;
        private readonly RecentlyImportedMaterialCache _recentlyImportedMaterialCache;
        private readonly ICadDocument _document;

        public event EventHandler<MaterialEntry?>? MaterialEntrySelected;
        /// <summary>
        /// Completes once the entries are loaded and the cached selection is restored; awaiting it
        /// also surfaces any failure of the load.
        /// </summary>
        public Task LoadTask { get; }

        public MaterialListViewModel(
            IMaterialEntrySelectionHandler materialSelectionHandler,
            ILogger logger,
            IDispatcher dispatcher,
            IMaterialEntryProvider materialEntryProvider,
            ISelectedMaterialCache selectedMaterialCache,
            RecentlyImportedMaterialCache recentlyImportedMaterialCache,
            ICadDocument document)
        {
            _materialSelectionHandler = materialSelectionHandler;
            _logger = logger;
            _dispatcher = dispatcher;
            _materialEntryProvider = materialEntryProvider;
            _selectedMaterialCache = selectedMaterialCache;
            _recentlyImportedMaterialCache = recentlyImportedMaterialCache;
            _document = document;

            _recentlyImportedMaterialCache.CacheChanged += RecentlyImportedMaterialCache_OnCacheChanged;
            _materialEntryProvider.MaterialEntriesChanged += MaterialEntryProvider_OnMaterialEntriesChanged;
            // Started without awaiting, and exposed through LoadTask.
            LoadTask = SetupMaterialEntriesAsync();
        }

        /// <summary>
        /// Applies the provider's changes to the list on the dispatcher thread. Changes that arrive
        /// before the list is loaded are left to the load.
        /// </summary>
        private void MaterialEntryProvider_OnMaterialEntriesChanged(object? sender, MaterialEntryChangeEventArgs e)
        {
            _dispatcher.Invoke(() =>
            {
                if (_internalEntryCollection is null)
                {
                    return;
                }

                // Looked up once for every action; a null id matches no row.
                var exists = TryGetEntryById(e.Id, out var entry);
                switch (e.Action)
                {
                    case MaterialEntryChangeAction.Added:
                    case MaterialEntryChangeAction.Replaced:
                    case MaterialEntryChangeAction.ReplacedIcon:
                        if (e.Entry is null)
                        {
                            return;
                        }

                        if (!exists)
                        {
                            // An icon update never creates a row; it only refreshes an existing
                            // one.
                            if (e.Action == MaterialEntryChangeAction.ReplacedIcon)
                            {
                                return;
                            }

                            _internalEntryCollection.Add(e.Entry);
                        }
                        else if (DisplayValueChanged(entry!, e.Entry))
                        {
                            // UpdateWith clears RecentlyImported, so the flag is saved and put
                            // back. Only a change in name, type or color triggers the update.
                            var wasImported = entry!.RecentlyImported;
                            entry.UpdateWith(e.Entry);
                            entry.RecentlyImported = wasImported;
                        }

                        // The cache sees the incoming entry for every add, replace or icon change
                        // that gets this far, and then every row's flag is recomputed from the
                        // cache.
                        _recentlyImportedMaterialCache.UpdateCache(e.Entry);
                        UpdateImportedState();
                        RaisePropertyChanged(nameof(HasMaterials));
                        break;
                    case MaterialEntryChangeAction.Removed:
                        if (exists)
                        {
                            _internalEntryCollection.Remove(entry!);
                            RaisePropertyChanged(nameof(HasMaterials));
                            // The removed row still holds its flag, so removing the selected row
                            // clears the selection, which informs the handler, the cache and
                            // listeners with null.
                            if (entry!.IsSelected)
                            {
                                SelectEntry(null);
                            }
                        }

                        break;
                    case MaterialEntryChangeAction.Selected:
                        // A selection from the CAD side takes the same path as a user selection,
                        // so it too clears the imported mark and is written to the handler and the
                        // cache.
                        SelectEntryById(e.Id);
                        break;
                }
            });
        }

        /// <summary>
        /// False before loading, because the collection is still null.
        /// </summary>
        public bool HasMaterials => _internalEntryCollection?.Any() == true;

        public FilteredObservableCollectionView<MaterialEntry> MaterialEntries
        {
            get => _materialEntries;
            set
            {
                SetProperty(ref _materialEntries, value);
                // HasMaterials depends on the collection behind the view, so it is raised again
                // whenever the view is replaced.
                RaisePropertyChanged(nameof(HasMaterials));
            }
        }

        public string? QueryText
        {
            get => _queryText;
            set
            {
                SetProperty(ref _queryText, value);
                // The filter is reapplied on every set, even when the text is unchanged.
                ApplyQuery(_queryText);
            }
        }

        private async Task SetupMaterialEntriesAsync()
        {
            var allMaterials = await _materialEntryProvider.GetEntriesAsync();
            _internalEntryCollection = new ObservableCollection<MaterialEntry>(allMaterials);
            UpdateImportedState();
            // The view sorts by name with a culture-invariant, case-sensitive comparison and
            // filters on top of that. Both views are built over the internal collection, which all
            // later changes edit.
            MaterialEntries =
                new FilteredObservableCollectionView<MaterialEntry>(new SortedObservableCollectionView<MaterialEntry>(
                    _internalEntryCollection, (x, y) => string.Compare(x.Name, y.Name, StringComparison.InvariantCulture)));
            ApplyQuery(_queryText);

            // The null-conditional allows a missing selection cache; a null id, or one not in the
            // list, leaves nothing selected.
            var selectedMaterialId = _selectedMaterialCache?.GetSelectedMaterial(_document);
            SelectEntryById(selectedMaterialId);
        }

        private void UpdateImportedState()
        {
            foreach (var materialEntry in _internalEntryCollection)
            {
                materialEntry.RecentlyImported = _recentlyImportedMaterialCache.Contains(materialEntry.Id);
            }
        }

        private void RecentlyImportedMaterialCache_OnCacheChanged(object sender, EventArgs e)
        {
            UpdateImportedState();
        }

        private bool TryGetEntryById(MaterialEntryId id, out MaterialEntry? entry)
        {
            // SingleOrDefault throws if two rows share an id, so the collection must hold each
            // material once; ids match by native id.
            entry = _internalEntryCollection.SingleOrDefault(e => e.Id == id);
            return entry is not null;
        }

        private static bool DisplayValueChanged(MaterialEntry current, MaterialEntry other)
        {
            // IsSelected and RecentlyImported are left out, so only name, type and color decide
            // whether a row is rewritten.
            return current.Name != other.Name ||
                   current.Type != other.Type ||
                   current.Color != other.Color;
        }

        private void ApplyQuery(string? query)
        {
            // A null filter shows every entry. Otherwise the name must contain the query, ignoring
            // case under the invariant culture; for example, the query "oak" keeps "Dark Oak".
            MaterialEntries.Filter(string.IsNullOrEmpty(query)
                ? null
                : entry => entry.Name.Contains(query, StringComparison.InvariantCultureIgnoreCase));
        }

        public void SelectEntry(MaterialEntry? entry)
        {
            foreach (var materialEntry in _internalEntryCollection)
            {
                // At most one row ends up selected, and none when entry is null or not in the
                // list, since ids compare by native id.
                materialEntry.IsSelected = materialEntry.Id == entry?.Id;

                // Selecting a recently imported row consumes its mark, both on the row and in the
                // cache.
                if (materialEntry.IsSelected && materialEntry.RecentlyImported)
                {
                    materialEntry.RecentlyImported = false;
                    _recentlyImportedMaterialCache.RemoveFromCache(materialEntry.Id);
                }
            }

            _materialSelectionHandler.UpdateSelection(entry?.Id);
            _selectedMaterialCache?.SetSelectedMaterial(_document, entry);
            MaterialEntrySelected?.Invoke(this, entry);
        }

        public void SelectEntryById(MaterialEntryId? entryId)
        {
            // Selects only when the id is in the list; otherwise the selection, the handler, the
            // cache and listeners are left untouched.
            if (TryGetEntryById(entryId, out var entry))
            {
                SelectEntry(entry);
            }
        }

        /// <summary>
        /// Checks the internal collection, so the current query filter does not affect the answer.
        /// </summary>
        public bool MaterialEntryExists(MaterialEntry entry) => _internalEntryCollection.Contains(entry);

        public void Dispose()
        {
            // Unsubscribes from both sources so they stop calling into this instance; a load still
            // running is not cancelled.
            _recentlyImportedMaterialCache.CacheChanged -= RecentlyImportedMaterialCache_OnCacheChanged;
            _materialEntryProvider.MaterialEntriesChanged -= MaterialEntryProvider_OnMaterialEntriesChanged;
            GC.SuppressFinalize(this);
        }
    }
}
