/*
 * Keeps a filtered, name-sorted list of scene lights and a sorted list of light presets in step
 * with the CAD scene and the light-management service, and mirrors light selection in both
 * directions between the selected-lights collection and the scene's light items. The constructor
 * hooks scene and service events, then Initialize builds two DynamicData pipelines that deliver
 * their output through the captured synchronization context and runs a full light import. Renderer
 * updates trigger partial re-imports, and a per-drag observer switches to multi-selection when
 * lights are dragged over. The _suppressVmDrivenSelectionSync flag stops the two selection
 * handlers from echoing each other's writes. Dispose unhooks handlers, clears the scene's light
 * selection and deletes a lone temporary preset.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

using DynamicData;
using DynamicData.Binding;

using Eltador.EltadorSettings;
using Eltador.EltadorSettings.Setting;
using Eltador.Extensions;
using Eltador.Helper;
using Eltador.Progress;
using Eltador.SceneModel;

namespace Eltador.ViewModels.LightManagement
{
    /// <summary>
    /// View model for managing lights and light presets.
    /// </summary>
    public sealed class LightManagementViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Guards _isDisposed and the subscription list between Initialize and Dispose; the
        /// selection and import handlers do not take it.
        /// </summary>
        private readonly Lock _lockObject = new Lock();
        private readonly ILightManagement _lightManagement;

        private readonly EltadorScene _scene;

        /// <summary>
        /// Keyed by persistent id, so re-importing the same CAD light finds and updates the
        /// existing view model instead of adding a second one; it is the source of the Lights
        /// pipeline.
        /// </summary>
        private readonly SourceCache<LightViewModel, CadPersistentId> _lightsCache;
        /// <summary>
        /// Reuses one view model per preset id across pipeline transforms, so state such as editing
        /// survives re-evaluation; entries are dropped in OnPresetsChanged when presets are
        /// removed.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, LightPresetViewModel> _presetsCache;

        /// <summary>
        /// Pipeline subscriptions, all disposed together in Dispose.
        /// </summary>
        private readonly List<IDisposable> _subscriptions;
        /// <summary>
        /// UI-side selection; changes here drive the scene selection through
        /// OnSelectedLightsChanged, and scene-side changes are written back here.
        /// </summary>
        private readonly ObservableCollectionExtended<LightViewModel> _selectedLights;

        private readonly SynchronizationContext _synchronizationContext;
        private readonly ISettingsDataProvider _settingsDataProvider;
        private readonly ILogger _logger;

        private bool _isDisposed;
        private string _searchText;
        private bool _isMultiSelectionEnabled;
        private IProgressInfo _importProgress;
        /// <summary>
        /// Set while one direction of the selection sync is writing, so the opposite handler
        /// returns early instead of echoing the change back.
        /// </summary>
        private bool _suppressVmDrivenSelectionSync;

        /// <summary>
        /// getScene is called once, so the scene is fixed for the lifetime of this view model.
        /// </summary>
        public LightManagementViewModel(
            ILightManagement lightManagement,
            Func<EltadorScene> getScene,
            Eltador.Cad.ICadEnvironment cadEnvironment,
            ISettingsDataProvider settingsDataProvider,
            ILogger logger)
        {
            _lightManagement = lightManagement;
            _scene = getScene();
            _settingsDataProvider = settingsDataProvider;
            _logger = logger;
            // When no context is current, the base SynchronizationContext is used, whose Post
            // queues work to the thread pool rather than a UI thread.
            _synchronizationContext = SynchronizationContext.Current ?? new SynchronizationContext();
            // The key selector ties cache identity to the CAD persistent id.
            _lightsCache = new SourceCache<LightViewModel, CadPersistentId>(vm => vm.PersistentId);
            _presetsCache = new ConcurrentDictionary<Guid, LightPresetViewModel>();
            _subscriptions = new List<IDisposable>();
            _selectedLights = new ObservableCollectionExtended<LightViewModel>();
            CadName = cadEnvironment.HostBrandName;

            // Writable collections stay private and are exposed read-only; only the Bind operators
            // in Initialize fill them.
            var presets = new ObservableCollectionExtended<LightPresetViewModel>();
            var lights = new ObservableCollectionExtended<LightViewModel>();
            Presets = new ReadOnlyObservableCollection<LightPresetViewModel>(presets);
            Lights = new ReadOnlyObservableCollection<LightViewModel>(lights);
            // CanAddPreset is re-evaluated when UpdateCommands requests a requery.
            AddPresetCommand = new RelayCommand(OnAddPresetExecuted, CanAddPreset);

            // Dispose removes these handlers again.
            _selectedLights.CollectionChanged += OnSelectedLightsChanged;
            EltadorScene.MainSceneRendererUpdateStarting += OnMainSceneRendererUpdateStarting;
            // Only changes of the ActivePreset property are routed to OnActivePresetChanged.
            PropertyChangedWeakEventManager.AddHandler(_lightManagement, OnActivePresetChanged, this, nameof(ILightManagement.ActivePreset));
            // Scene hooks are attached only to a live scene; Dispose applies the same check before
            // detaching them.
            if (!_scene.IsDisposed)
            {
                _scene.DragSelectionStarted += OnDragSelectionStarted;
                _scene.CadWorld.LightSelectionChanged += OnLightItemSelectionChanged;
                // Restores icon visibility from the stored setting, which DisplayLightsInRenderer
                // writes back.
                _scene.CadWorld.ShowLightIcons = _settingsDataProvider.CurrentSettingsData.GetValue<ShowLightIcons, bool>();
            }

            // Runs after every handler is wired, so the first preset activation and the first
            // import happen with events in place.
            Initialize(presets, lights);
        }

        /// <summary>
        /// Gets the active preset GUID.
        /// </summary>
        public Guid? ActivePresetId => _lightManagement.ActivePreset;

        /// <summary>
        /// Gets a value indicating whether there is a temporary preset that is not saved yet.
        /// </summary>
        public bool HasTemporaryPreset => _lightManagement.Presets.Count == 1 && _lightManagement.Presets[0].IsTemporary;

        /// <summary>
        /// Gets the CAD product name.
        /// </summary>
        public string CadName { get; }

        /// <summary>
        /// Read-only whenever no preset is active.
        /// </summary>
        public bool IsReadOnly
        {
            get => !_lightManagement.ActivePreset.HasValue;
            private set
            {
                // Only true has an effect, applying defaults; false is ignored. It is set only
                // when the last active preset has been removed.
                if (value)
                {
                    _lightManagement.ApplyDefaults();
                }
            }
        }

        /// <summary>
        /// Gets or sets the search text.
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                SetProperty(ref _searchText, value);
                // The Filter closure reads _searchText directly rather than observing this
                // property, so Refresh is what re-evaluates every cached light against the new
                // text.
                _lightsCache.Refresh();
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether multi-selection is enabled.
        /// </summary>
        public bool IsMultiSelectionEnabled
        {
            // Reports false while read-only even if the backing field is true.
            get => _isMultiSelectionEnabled && !IsReadOnly;
            set => SetProperty(ref _isMultiSelectionEnabled, value);
        }

        /// <summary>
        /// Gets or sets a value indicating whether lights are displayed in the renderer.
        /// </summary>
        public bool DisplayLightsInRenderer
        {
            // Falls back to false once the scene is disposed, without touching the stored setting.
            get => !_scene.IsDisposed && _scene.CadWorld.ShowLightIcons;
            set
            {
                if (_scene.IsDisposed)
                {
                    return;
                }

                _scene.CadWorld.ShowLightIcons = value;
                // Persisted so the next construction restores it.
                _settingsDataProvider.CurrentSettingsData.SetValue<ShowLightIcons, bool>(value);
                RaisePropertyChanged(nameof(DisplayLightsInRenderer));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether all lights are selected.
        /// </summary>
        public bool? SelectAll
        {
            get
            {
                // Tri-state: false for none, true for all, null for some. Lights is the filtered
                // list, so with 3 of 10 listed lights selected this returns null, and with all 4
                // search results selected it returns true.
                if (SelectedLights.Count == 0)
                {
                    return false;
                }

                return SelectedLights.Count == Lights.Count ? true : null;
            }
            set
            {
                // A null value from the UI, or a value equal to the current state, is ignored;
                // setting true from the partial (null) state selects every listed light.
                if (!value.HasValue || value == SelectAll)
                {
                    return;
                }

                // Suspension collapses the clear and add into a single Reset notification, so
                // OnSelectedLightsChanged syncs the scene once.
                using (_selectedLights.SuspendNotifications())
                {
                    _selectedLights.Clear();
                    if (value.Value)
                    {
                        _selectedLights.AddRange(Lights);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the presets.
        /// </summary>
        public ReadOnlyObservableCollection<LightPresetViewModel> Presets { get; }

        /// <summary>
        /// Gets or sets the selected preset.
        /// </summary>
        public LightPresetViewModel SelectedPreset
        {
            get
            {
                // Resolved on every read; null while no preset is active or while the active
                // preset's view model is not bound yet.
                return Presets.FirstOrDefault(p => p.Id == _lightManagement.ActivePreset);
            }

            set
            {
                if (value == null)
                {
                    // Null clears the active preset by applying defaults.
                    _lightManagement.ApplyDefaults();
                    return;
                }

                // The preset is applied through MessageBus.PostOnMessageBox rather than called
                // directly; the resulting ActivePreset change arrives back in
                // OnActivePresetChanged.
                MessageBus.PostOnMessageBox(() => _lightManagement.ApplyPreset(value.Id));
            }
        }

        /// <summary>
        /// Gets the lights.
        /// </summary>
        public ReadOnlyObservableCollection<LightViewModel> Lights { get; }

        /// <summary>
        /// Gets the selected lights.
        /// </summary>
        public IObservableCollection<LightViewModel> SelectedLights => _selectedLights;

        /// <summary>
        /// Gets or sets the import progress info.
        /// </summary>
        public IProgressInfo ImportProgress
        {
            get => _importProgress;
            set => SetProperty(ref _importProgress, value);
        }

        /// <summary>
        /// Gets the add preset command.
        /// </summary>
        public ICommand AddPresetCommand { get; }

        /// <summary>
        /// Refreshes dependent properties after the service switches presets, then lets
        /// OnPresetActivated end other edits if the new preset is being edited.
        /// </summary>
        private void OnActivePresetChanged(object sender, PropertyChangedEventArgs e)
        {
            RaisePropertyChanged(nameof(SelectedPreset));

            if (!_lightManagement.ActivePreset.HasValue)
            {
                // IsReadOnly is already true here, so the selection trimming in OnPropertyChanged
                // is skipped for this change.
                IsMultiSelectionEnabled = false;
            }

            RaisePropertyChanged(nameof(IsReadOnly));

            OnPresetActivated(SelectedPreset);
        }

        /// <summary>
        /// Disposes the view model.
        /// </summary>
        public void Dispose()
        {
            // Taken with the same lock Initialize checks _isDisposed under, so Initialize either
            // sees disposal and builds nothing or has already added its subscriptions by the time
            // they are disposed here.
            using (_lockObject.EnterScope())
            {
                _isDisposed = true;

                _selectedLights.CollectionChanged -= OnSelectedLightsChanged;

                EltadorScene.MainSceneRendererUpdateStarting -= OnMainSceneRendererUpdateStarting;
                ((INotifyCollectionChanged)Presets).CollectionChanged -= OnPresetsChanged;

                _subscriptions.ForEach(s => s.Dispose());
            }

            // Lights selected in the scene are deselected, their icons refreshed for exactly those
            // items, and icons hidden without writing the setting, so the stored preference stays
            // as the user left it.
            if (!_scene.IsDisposed)
            {
                _scene.DragSelectionStarted -= OnDragSelectionStarted;
                _scene.CadWorld.LightSelectionChanged -= OnLightItemSelectionChanged;

                var selected = _scene.CadWorld.LightItems
                    .Where(l => l.IsSelected)
                    .Cast<SingleLightItem>()
                    .ToArray();

                selected.ForEach(l => ((CadLightItem)l).IsSelected = false);

                _scene.UpdateLightScreenspaceIcons(selected);

                _scene.CadWorld.ShowLightIcons = false;
            }

            // Remove the temporary preset.
            if (HasTemporaryPreset)
            {
                // HasTemporaryPreset is true only when the temporary preset is the sole preset.
                var tempPreset = _lightManagement.Presets.FirstOrDefault(p => p.IsTemporary);
                if (tempPreset != null)
                {
                    if (_lightManagement.ActivePreset == tempPreset.Id)
                    {
                        // Defaults are applied first when the temporary preset is active, so the
                        // active preset is not the one being deleted.
                        _lightManagement.ApplyDefaults();
                    }

                    // Dispose is synchronous, so the deletion task is waited on here.
                    _lightManagement.DeletePresetAsync(tempPreset.Id).GetAwaiter().GetResult();
                }
            }
        }

        /// <summary>
        /// When multi-selection is switched off while a preset is active, both the scene and the
        /// collection are trimmed to the first selected light. Example: A, B and C selected with A
        /// first; B and C are deselected, A is ensured selected, icons update for B, C and A, and
        /// the collection becomes just A.
        /// </summary>
        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == nameof(IsMultiSelectionEnabled) && !IsMultiSelectionEnabled &&
                !_scene.IsDisposed && !IsReadOnly)
            {
                var keep = SelectedLights.FirstOrDefault();

                var all = _scene.CadWorld.LightItems;

                var toDeselect = all.Where(i => i.IsSelected && (keep == null || i.PersistentId != keep.PersistentId)).ToArray();
                // With nothing selected, keep is null, so every selected scene light is deselected
                // and none selected.
                var toSelect = keep == null ? [] : all.Where(i => i.PersistentId == keep.PersistentId).ToArray();

                foreach (var item in toDeselect)
                {
                    item.IsSelected = false;
                }

                foreach (var item in toSelect)
                {
                    item.IsSelected = true;
                }

                var changed = toDeselect.Concat(toSelect).ToArray();

                if (changed.Length > 0)
                {
                    _scene.UpdateLightScreenspaceIcons(changed);
                }

                // The single Reset raised here makes OnSelectedLightsChanged compare against a
                // scene that already matches, so it finds nothing to change.
                using (_selectedLights.SuspendNotifications())
                {
                    _selectedLights.Clear();
                    if (keep != null)
                    {
                        _selectedLights.Add(keep);
                    }
                }

                RaisePropertyChanged(nameof(SelectAll));
            }
        }

        private void Initialize(ObservableCollectionExtended<LightPresetViewModel> presets, ObservableCollectionExtended<LightViewModel> lights)
        {
            // Shown as indeterminate until ImportCadLights reports counts; the finally block
            // completes and clears it even when the import throws or disposal causes an early
            // return.
            ImportProgress = new ProgressInfo();
            ImportProgress?.SetIndeterminate(Localization.LightManagement.ImportProgress_Title,
                                             string.Format(Localization.LightManagement.ImportProgress_Body, CadName));

            try
            {
                using (_lockObject.EnterScope())
                {
                    if (_isDisposed)
                    {
                        return;
                    }

                    // Lights pipeline: keeps names containing the trimmed search text, ignoring
                    // case (blank text keeps all), sorts by name, delivers on the captured context
                    // and binds into Lights; the resetThreshold passed to SortBy is 100 changes.
                    var lightsCacheDisposer = _lightsCache.Connect()
                        .Filter(vm => string.IsNullOrWhiteSpace(_searchText) ||
                                      vm.Name.Contains(_searchText.Trim(), StringComparison.InvariantCultureIgnoreCase))
                        .SortBy(vm => vm.Name, resetThreshold: 100)
                        .ObserveOn(_synchronizationContext)
                        .Bind(lights)
                        .Subscribe();

                    // Presets pipeline: the service collection becomes a change set keyed by Id,
                    // each item is mapped through GetPresetsCache, and changes to IsNew or
                    // IsEditing re-sort. The order puts IsNew true first, then names ascending;
                    // presets A and B plus a new C order as C, A, B.
                    var presetDisposer = _lightManagement.Presets
                        .ToObservableChangeSet(md => md.Id).Transform(x => GetPresetsCache(x.Id, x.Name))
                        .AutoRefresh(vm => vm.IsNew)
                        .AutoRefresh(vm => vm.IsEditing)
                        .Sort(SortExpressionComparer<LightPresetViewModel>.Descending(vm => vm.IsNew.GetValueOrDefault()).ThenByAscending(vm => vm.Name), resetThreshold: 100)
                        .ObserveOn(_synchronizationContext)
                        .Bind(presets)
                        .Subscribe();

                    _subscriptions.Add(lightsCacheDisposer);
                    _subscriptions.Add(presetDisposer);

                    // Runs the handler once before subscribing so the initial state is handled; if
                    // the bound list is still empty, activation happens on the first collection
                    // change instead.
                    OnPresetsChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));

                    ((INotifyCollectionChanged)Presets).CollectionChanged += OnPresetsChanged;
                }

                // Null selects a full import from every scene light.
                ImportCadLights(null);
            }
            finally
            {
                ImportProgress?.Complete();
                ImportProgress = null;
            }
        }

        private bool CanAddPreset(object arg)
        {
            // Adding needs an active preset and no preset in edit mode.
            return !IsReadOnly && !Presets.Any(pm => pm.IsEditing);
        }

        private void OnAddPresetExecuted(object parameter)
        {
            _ = AddPresetAsync(true);
        }

        private async Task AddPresetAsync(bool edit)
        {
            // The new name is derived from the localized base name and the existing preset names.
            var uniquePresetName = NameHelper.GetNextValidIndexName(_lightManagement.Presets.Select(p => p.Name),
                Localization.LightManagement.LightPreset_Name, " ");

            var metadata = await _lightManagement.AddPresetAsync(uniquePresetName);

            if (edit)
            {
                await Task.Yield(); // Wait to have the preset in inside the UI to set the IsEditing property accordingly.
                // If metadata is null, no preset matches and nothing enters edit mode.
                Presets.FirstOrDefault(p => p.Id == metadata?.Id)?.BeginEdit(true);
            }

            // Editing state changed, so CanAddPreset has to be re-queried.
            UpdateCommands();
        }

        private LightPresetViewModel GetPresetsCache(Guid id, string name)
        {
            // New view models get a handler on IsEditing so that entering edit mode on one preset
            // cancels edits on others; the name passed here is used only when the view model is
            // created.
            var presetVm = _presetsCache.GetOrAdd(id, presetId =>
            {
                var newPresetVm = new LightPresetViewModel(presetId, name, _lightManagement, _synchronizationContext);
                PropertyChangedWeakEventManager.AddHandler(newPresetVm,
                    (s, _) => OnPresetActivated((LightPresetViewModel)s),
                    this,
                    new[] { nameof(LightPresetViewModel.IsEditing) });
                return newPresetVm;
            });

            // Applied to reused view models too, so a rename in the service reaches the existing
            // instance.
            presetVm.Name = name;
            return presetVm;
        }

        private void ImportCadLights(IEnumerable<CadLightItem> modifiedLights)
        {
            // Null means a full rebuild from all scene lights; otherwise only the given changed
            // lights are processed. Lights with an empty persistent id are skipped.
            if (_isDisposed || _scene.IsDisposed || _scene.CadWorld is not CadWorldLayer cadWorld)
            {
                return;
            }

            bool isFullUpdate = modifiedLights == null;
            modifiedLights ??= cadWorld.LightItems;

            CadLightItem[] cadLights = modifiedLights
                .Where(l => !l.PersistentId.IsEmpty)
                .ToArray();

            if (cadLights.Length == 0)
            {
                return;
            }

            // Edit batches every change into one change set, so the pipeline sorts and binds once
            // per import.
            _lightsCache.Edit(cache =>
            {
                if (isFullUpdate)
                {
                    // Only a full update clears the cache; a partial update leaves untouched
                    // lights in place.
                    cache.Clear();
                }

                // The batch scope exists only when there is no temporary preset.
                using var batchUpdate = HasTemporaryPreset ? null : LightViewModel.GetBatchUpdateScope();
                int progressIndex = 0;
                foreach (var cadLight in cadLights)
                {
                    // Progress counts from 0 to n-1 of n, reported before each light is handled.
                    ImportProgress?.SetProgress(progressIndex++, cadLights.Length,
                                                Localization.LightManagement.ImportProgress_Title,
                                                string.Format(Localization.LightManagement.ImportProgress_Body, CadName));

                    // In a partial update a reported light that the world no longer resolves was
                    // deleted. Example: two changed lights, one deleted; the deleted one's key is
                    // removed, the other is updated in place.
                    if (!isFullUpdate && !cadWorld.TryGetLight(cadLight.PersistentId, out _))
                    {
                        cache.RemoveKey(cadLight.PersistentId);
                        continue;
                    }

                    UpdateLightFromCad(cache, cadLight, batchUpdate);
                }
            });
        }

        private void UpdateLightFromCad(ISourceUpdater<LightViewModel, CadPersistentId> cache, CadLightItem cadLight, LightViewModel.BatchUpdateScope batchUpdate)
        {
            var id = cadLight.PersistentId;

            // An existing view model is updated in place, so only newly created ones need
            // AddOrUpdate.
            var result = cache.Lookup(id);
            if (result.HasValue)
            {
                result.Value.UpdateFromCad(cadLight, true);
            }
            else
            {
                var lightVm = new LightViewModel(cadLight, _lightManagement);
                if (lightVm.UpdateFromCad(cadLight, true))
                {
                    // Only new view models whose UpdateFromCad returns true join the batch scope.
                    batchUpdate?.Add(lightVm);
                }

                cache.AddOrUpdate(lightVm);
            }
        }

        private void OnPresetActivated(LightPresetViewModel preset)
        {
            // Entering edit mode on one preset cancels editing on every other preset.
            if (preset?.IsEditing ?? false)
            {
                Presets.Where(p => p.Id != preset.Id && p.IsEditing)
                        .ForEach(p => p.CancelEdit());
            }
        }

        /// <summary>
        /// Handle presets changed.
        /// </summary>
        /// <param name="sender"> The sender.</param>
        /// <param name="e">Arguments.</param>
        private void OnPresetsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // When a preset exists but none is active, the first preset is activated
            // automatically.
            if (!_lightManagement.ActivePreset.HasValue)
            {
                var presetVm = Presets.FirstOrDefault();
                if (presetVm != null)
                {
                    SelectedPreset = presetVm;
                }
            }

            // On removals the cached view models are dropped; if the active preset is among them,
            // the first remaining preset is activated, or defaults are applied when none remain.
            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                bool presetDeleted = false;
                foreach (LightPresetViewModel oldItem in e.OldItems)
                {
                    _presetsCache.Remove(oldItem.Id, out _);
                    if (_lightManagement.ActivePreset == oldItem.Id)
                    {
                        presetDeleted = true;
                    }
                }

                if (presetDeleted)
                {
                    var presetVm = Presets.FirstOrDefault();
                    if (presetVm != null)
                    {
                        SelectedPreset = presetVm;
                    }
                    else
                    {
                        IsReadOnly = true;
                    }
                }
            }

            // Raised on every change so bindings re-resolve against the current list.
            RaisePropertyChanged(nameof(SelectedPreset));
        }

        /// <summary>
        /// Handle selected lights changed.
        /// </summary>
        /// <param name="sender"> The sender.</param>
        /// <param name="e">Arguments.</param>
        private void OnSelectedLightsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // UI-to-scene direction. Example: collection A and C while the scene has A and B
            // selected; B is deselected, C selected, and icons update for B and C only.
            if (_suppressVmDrivenSelectionSync || _scene.IsDisposed)
            {
                return;
            }

            try
            {
                // Any LightSelectionChanged raised while this flag is set is ignored by
                // OnLightItemSelectionChanged.
                _suppressVmDrivenSelectionSync = true;

                var targetSelection = SelectedLights.Select(vm => vm.PersistentId).ToHashSet();
                var changed = new List<SingleLightItem>();

                foreach (var cadLight in _scene.CadWorld.LightItems)
                {
                    bool shouldBeSelected = targetSelection.Contains(cadLight.PersistentId);
                    if (cadLight.IsSelected != shouldBeSelected)
                    {
                        cadLight.IsSelected = shouldBeSelected;
                        changed.Add(cadLight);
                    }
                }

                if (changed.Count > 0)
                {
                    _scene.UpdateLightScreenspaceIcons(changed);
                }
            }
            finally
            {
                _suppressVmDrivenSelectionSync = false;
                // Raised even when nothing changed, so the tri-state header reflects the
                // collection.
                RaisePropertyChanged(nameof(SelectAll));
            }
        }

        private void OnMainSceneRendererUpdateStarting(object sender, RendererUpdateEventArgs e)
        {
            // Only a successful update that includes the light category and actually lists changed
            // lights triggers a partial import of those lights.
            e.OnUpdateSucceeded(result =>
            {
                if (result.RendererChanges.HasFlag(RendererUpdateCategories.AllLights) &&
                    result.ChangedObjects.OfType<CadLightItem>().Any())
                {
                    ImportCadLights(result.ChangedObjects.OfType<CadLightItem>());
                }
            });
        }

        /// <summary>
        /// Requests a requery of the command states, dispatched through the synchronization context.
        /// </summary>
        private void UpdateCommands()
            => RelayCommand.InvalidateRequerySuggested(action => _synchronizationContext.Post(_ => action(), null), null);

        private void OnDragSelectionStarted(object sender, DragSelectionEventArgs e)
        {
            // Each drag gets a fresh observer that collects the lights it covers.
            e.Subscribe(new LightDragSelectionObserver(this));
        }

        /// <summary>
        /// Handles a light item's selection state change.
        /// Syncs the VM-side selection collection to match the scene state, respecting multi-selection mode.
        /// </summary>
        private void OnLightItemSelectionChanged(CadLightItem item, bool isSelected)
        {
            // Scene-to-UI direction; lights not in the cache, such as those with an empty id, are
            // ignored, and the rest of the work runs on the captured context.
            if (_suppressVmDrivenSelectionSync || _scene.IsDisposed)
            {
                return;
            }

            var vm = _lightsCache.Lookup(item.PersistentId);
            if (!vm.HasValue)
            {
                return;
            }

            _synchronizationContext.Post(_ =>
            {
                try
                {
                    _suppressVmDrivenSelectionSync = true;
                    using (_selectedLights.SuspendNotifications())
                    {
                        // Example in single mode with A selected: clicking B makes the collection
                        // B only, then A is deselected in the scene and icons update for A and B.
                        if (isSelected)
                        {
                            if (!IsMultiSelectionEnabled)
                            {
                                _selectedLights.Clear();
                            }
                            if (!_selectedLights.Contains(vm.Value))
                            {
                                _selectedLights.Add(vm.Value);
                            }
                        }
                        else
                        {
                            _selectedLights.Remove(vm.Value);
                        }
                    }
                }
                finally
                {
                    _suppressVmDrivenSelectionSync = false;
                    RaisePropertyChanged(nameof(SelectAll));
                }

                // In single-select mode, deselect all other lights in the scene
                if (!IsMultiSelectionEnabled && isSelected)
                {
                    // Runs after the flag is cleared, so these scene writes are reported again
                    // through this handler.
                    var others = _scene.CadWorld.LightItems
                        .Where(l => l != item && l.IsSelected)
                        .ToArray();
                    foreach (var other in others)
                    {
                        other.IsSelected = false;
                    }

                    var changed = others.Append(item).ToArray();
                    _scene.UpdateLightScreenspaceIcons(changed);
                }
                else
                {
                    _scene.UpdateLightScreenspaceIcons(new List<SingleLightItem> { item });
                }
            }, null);
        }

        /// <summary>
        /// Observer for completed drag-selections that auto-enables multi-selection mode.
        /// During a drag selection all selected items are passed to the observable,
        /// so including a light in the set is the trigger for multi-selection.
        /// </summary>
        private sealed class LightDragSelectionObserver : IObserver<IReadOnlyCollection<InteractiveSceneItem>>
        {
            private readonly LightManagementViewModel _owner;
            /// <summary>
            /// Replaced on every OnNext, so only the final set of the drag counts.
            /// </summary>
            private HashSet<CadLightItem> _dragItems;

            public LightDragSelectionObserver(LightManagementViewModel owner) => _owner = owner;

            public void OnNext(IReadOnlyCollection<InteractiveSceneItem> value)
            {
                var dragItems = new HashSet<CadLightItem>();
                foreach (var item in value.OfType<CadLightItem>())
                {
                    dragItems.Add(item);
                }
                _dragItems = dragItems;
            }

            public void OnCompleted()
            {
                var scene = _owner._scene;
                // A drag that covered no lights leaves the selection untouched.
                if (scene.IsDisposed || _dragItems == null || _dragItems.Count == 0)
                {
                    return;
                }

                _owner._synchronizationContext.Post(_ =>
                {
                    var allLights = scene.CadWorld.LightItems;
                    var oldSelected = new HashSet<CadLightItem>(allLights.Where(i => i.IsSelected));

                    // Enable multi-selection mode since at least one light was part of a drag selection.
                    if (!_owner.IsReadOnly)
                    {
                        // Turning multi-selection on never runs the trimming in OnPropertyChanged,
                        // which only acts on switching it off.
                        _owner.IsMultiSelectionEnabled = true;
                    }

                    var addedToSelection = _dragItems.ToArray();
                    // Example: A and B selected before, drag covers B and C; B and C are persisted
                    // as selected, A as unselected, and icons update for all three.
                    var removedFromSelection = oldSelected.Where(i => !_dragItems.Contains(i)).ToArray();

                    foreach (var item in addedToSelection)
                    {
                        item.PersistDragSelection(selected: true);
                    }

                    foreach (var item in removedFromSelection)
                    {
                        item.PersistDragSelection(selected: false);
                    }

                    var changed = addedToSelection.Cast<SingleLightItem>().Concat(removedFromSelection).ToArray();

                    if (changed.Length > 0)
                    {
                        scene.UpdateLightScreenspaceIcons(changed);
                    }

                    // Sync the VM-side selected lights collection.
                    using (_owner._selectedLights.SuspendNotifications())
                    {
                        // The collection is rebuilt from the scene's final state rather than from
                        // the drag set, keeping only lights known to the cache.
                        _owner._selectedLights.Clear();
                        foreach (var item in allLights.Where(i => i.IsSelected))
                        {
                            var result = _owner._lightsCache.Lookup(item.PersistentId);
                            if (result.HasValue)
                            {
                                _owner._selectedLights.Add(result.Value);
                            }
                        }
                        // A drag ending with one selected light switches multi-selection off; if
                        // it was on, the trimming in OnPropertyChanged then keeps that single
                        // light.
                        _owner.IsMultiSelectionEnabled = _owner._selectedLights.Count > 1 && !_owner.IsReadOnly;
                    }
                }, null);
            }

            /// <summary>
            /// Errors from the drag observable leave the selection as it is.
            /// </summary>
            public void OnError(Exception error)
            {
            }
        }
    }
}
