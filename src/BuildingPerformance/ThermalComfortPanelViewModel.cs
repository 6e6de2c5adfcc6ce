/*
 * Mirrors the rooms found by the room detection handler into the scene's thermal comfort layer and
 * shows them as a filtered list. The list can be narrowed by section-tool floor and building,
 * status and type checkboxes, and a text filter. Room selection is kept in step between the list
 * and the scene in both directions. Room type and name edits, single or bulk, are saved through
 * the analysis engine. The view model also listens to engine and state events to keep
 * AnalysisResultState and IsAnalysisInProgress current. Per-room handlers live in
 * _collectionLifetime, filter checkbox handlers are tied to this instance, and the rest end with
 * the application's current-mode lifetime.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using Eltador.Collections;
using Eltador.BuildingPerformance;
using Eltador.ViewModels.BuildingPerformance;
using Eltador.RendererApi;
using Eltador.SceneModel;
using DynamicData;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Eltador.ViewModels.BuildingPerformance
{
    public sealed class ThermalComfortPanelViewModel : ObservableObject, IDisposable
    {
        private readonly EltadorScene _scene;
        private readonly IBuildingPerformanceEngine _buildingPerformanceEngine;
        private readonly BuildingPerformanceState _buildingPerformanceState;
        private readonly IDispatcher _dispatcher;
        private readonly RoomDetectionHandler _roomDetectionHandler;
        private readonly BuildingPerformanceSettingsViewModel _settingsViewModel;
        private readonly SectionToolWindowViewModel _sectionToolViewModel;
        private readonly IEltadorInstance _eltador;
        private readonly ILogger _logger;

        /// <summary>
        /// Holds the lifetime object for the room data collection.
        /// </summary>
        private WeakSubscriptionLifetime _collectionLifetime;
        /// <summary>
        /// Set only while AssignRoomType_Executed changes room types, so OnRoomChanged skips its
        /// per-room save, world change and notifications for those rooms.
        /// </summary>
        private bool _isUpdating;
        /// <summary>
        /// True once an analysis has finished (or a prior result existed at construction) and no
        /// error or cancellation has followed; UpdateAnalysisState ignores every change source
        /// while it is false.
        /// </summary>
        private bool _successfulAnalysis;

        /// <summary>
        /// Holds the filter of the room data collection.
        /// </summary>
        private string _mainFilter = string.Empty;

        /// <summary>
        /// The handler's full room collection; filtering never changes it, so counts built on it
        /// (TotalRoomCount, UnassignedRoomTypesCount) include rooms hidden by the filters.
        /// </summary>
        private readonly IReadOnlyObservableCollection<RoomViewModel> _unfilteredRoomsData;

        /// <summary>
        /// Indicates whether the collection is currently being filtered.
        /// </summary>
        private bool _isFiltered;

        /// <summary>
        /// Indicates whether an analysis is in progress.
        /// </summary>
        private bool _isAnalysisInProgress;

        /// <summary>
        /// An event indicating that the user has set a bulk room type value.
        /// </summary>
        public event EventHandler? BulkRoomTypeAssignmentEnabled;

        /// <summary>
        /// An event indicating that the user has manually changed the room type.
        /// This event is raised after <see cref="AnalysisResultState"/> is updated.
        /// </summary>
        public event EventHandler? RoomTypeChanged;

        /// <summary>
        /// Null means bulk assignment mode is off; a non-null value enables AssignRoomTypeCommand
        /// and CancelBulkAssignCommand.
        /// </summary>
        private RoomType? _bulkRoomType;

        /// <summary>
        /// Keeps its default value until the constructor finds a prior result or an analysis event
        /// sets it.
        /// </summary>
        private AnalysisResultState _analysisResultState;

        /// <summary>
        /// Gets the total amount of rooms that have been detected.
        /// </summary>
        public int TotalRoomCount => _unfilteredRoomsData.Count;

        /// <summary>
        /// Gets the filtered room data.
        /// </summary>
        public FilteredObservableCollectionView<RoomViewModel> RoomsData { get; }

        /// <summary>
        /// Gets the computation command.
        /// </summary>
        public RelayCommand AnalyzeCommand { get; }

        /// <summary>
        /// Gets the command used for setting the room property on selected rooms.
        /// </summary>
        public RelayCommand AssignRoomTypeCommand { get; }

        /// <summary>
        /// Gets the command used for canceling the bulk assignment mode.
        /// </summary>
        public RelayCommand CancelBulkAssignCommand { get; }

        /// <summary>
        /// Gets the room status filter.
        /// </summary>
        public IReadOnlyList<RoomStatusCheckboxItem> RoomStatuses { get; }

        /// <summary>
        /// Gets the room type filter.
        /// </summary>
        public IReadOnlyList<RoomTypeCheckboxItem> RoomTypes { get; }

        /// <summary>
        /// Gets the command used clear the filters.
        /// </summary>
        public RelayCommand ClearFiltersCommand { get; }

        /// <summary>
        /// Gets the values of filters that are currently applied to the room data.
        /// </summary>
        public ObservableCollection<RoomFilterCheckboxItem> SelectedRoomFilters { get; } = new();

        /// <summary>
        /// Gets or sets the filter containing the title of the room.
        /// </summary>
        public string MainFilter
        {
            // The text is matched case-insensitively against room names and room type display
            // strings in FilterRoomsData.
            get => _mainFilter;
            set
            {
                // SetProperty returns false for an equal value, so the view is refiltered only on
                // a real change.
                if (SetProperty(ref _mainFilter, value))
                    OnRoomFilterChanged();
            }
        }

        /// <summary>
        /// Indicates whether the collection is currently being filtered.
        /// </summary>
        public bool IsFiltered
        {
            get => _isFiltered;
            // Also becomes true for a non-blank MainFilter, while ClearFiltersCommand only looks
            // at the checkboxes.
            private set => SetProperty(ref _isFiltered, value);
        }

        /// <summary>
        /// Indicates whether an analysis is in progress.
        /// </summary>
        public bool IsAnalysisInProgress
        {
            get => _isAnalysisInProgress;
            set => SetProperty(ref _isAnalysisInProgress, value);
        }

        /// <summary>
        /// Gets or sets the room type to be bulk assigned to the selected rooms.
        /// </summary>
        public RoomType? BulkRoomType
        {
            get => _bulkRoomType;
            set
            {
                // Captured before SetProperty because afterwards the field already holds the new
                // value; the event fires only on a change from null to a type, not when switching
                // from one type to another.
                var reset = !_bulkRoomType.HasValue;
                if (SetProperty(ref _bulkRoomType, value) && reset)
                    BulkRoomTypeAssignmentEnabled?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Bound state of the last analysis: NotAvailable during or after a failed run, Valid after
        /// success, Invalid once geometry, settings or room types change afterwards.
        /// </summary>
        public AnalysisResultState AnalysisResultState
        {
            get => _analysisResultState;
            set => SetProperty(ref _analysisResultState, value);
        }

        /// <summary>
        /// Gets the command used to focus the camera on a room.
        /// </summary>
        public RelayCommand FocusRoomCommand { get; }

        /// <summary>
        /// Indicates whether every room in the filtered result has been selected.
        /// </summary>
        public bool? SelectDeselectAllRooms
        {
            get
            {
                // Tri-state result over visible rooms only: with 3 visible rooms, 3 selected gives
                // true, 1 selected gives null, and 0 selected gives false, as does an empty list.
                bool allSelected = RoomsData.Any() && RoomsData.All(r => r.IsSelected);
                if (allSelected)
                    return true;

                bool noneSelected = RoomsData.All(r => r.IsSelected == false);
                if (noneSelected == false)
                    return null;

                return false;
            }
            set
            {
                // A null value from an indeterminate checkbox is ignored, so clicking it changes
                // nothing here.
                if (value.HasValue == false)
                    return;

                // Changing this property influences the selection build via the floor view model
                RoomsData.Select(r => r.Floor).Distinct()
                    .ForEach(f => f.IsSelected = value.Value);

                // Selection goes through each distinct floor that has at least one visible room
                // rather than through the rooms directly, so both derived properties are raised
                // explicitly afterwards.
                RaisePropertyChanged(nameof(SelectDeselectAllRooms));
                RaisePropertyChanged(nameof(SelectedRoomCount));
            }
        }

        /// <summary>
        /// Gets the building type currently associated with the analysis configuration.
        /// </summary>
        public BuildingType? SelectedBuildingType => _settingsViewModel.SelectedBuildingType;

        /// <summary>
        /// The amount of rooms that are currently selected.
        /// </summary>
        public int SelectedRoomCount => RoomsData.Count(r => r.IsSelected);

        /// <summary>
        /// The amount of filtes that are currently applied.
        /// </summary>
        public int SelectedRoomFilterCount => SelectedRoomFilters.Count;

        /// <summary>
        /// Indicates whether all rooms have been assigned a room type.
        /// </summary>
        public bool AllRoomTypesAssigned => UnassignedRoomTypesCount == 0;

        /// <summary>
        /// Gets the total amount of rooms in the project's unfiltered room list that are yet to be assigned a room type.
        /// </summary>
        public int UnassignedRoomTypesCount => _unfilteredRoomsData.Count(r => r.Type.HasValue == false);

        /// <summary>
        /// Wires the room collection, scene flags, engine events and filters, then derives the
        /// initial analysis state. RoomsData is built after the rooms are subscribed, and the
        /// commands after RoomsData, since their handlers and can-execute checks read RoomsData.
        /// </summary>
        public ThermalComfortPanelViewModel(
            EltadorScene scene,
            IBuildingPerformanceEngine buildingPerformanceEngine,
            BuildingPerformanceState buildingPerformanceState,
            IDispatcher dispatcher,
            RoomDetectionHandler roomDetectionHandler,
            BuildingPerformanceSettingsViewModel settingsViewModel,
            SectionToolWindowViewModel sectionToolViewModel,
            IApplicationState applicationState,
            IEltadorInstance eltador,
            ILogger logger)
        {
            _scene = scene;
            _buildingPerformanceEngine = buildingPerformanceEngine;
            _buildingPerformanceState = buildingPerformanceState;
            _dispatcher = dispatcher;
            _roomDetectionHandler = roomDetectionHandler;
            _settingsViewModel = settingsViewModel;
            _sectionToolViewModel = sectionToolViewModel;
            _eltador = eltador;
            _logger = logger;
            _collectionLifetime = new WeakSubscriptionLifetime();
            // The handler's collection is used directly, not copied, so later adds, removes and
            // resets arrive through OnRoomsChanged.
            _unfilteredRoomsData = _roomDetectionHandler.Rooms;
            // Update rooms
            SubscribeToRoomChanges(_unfilteredRoomsData);
            var initialRooms = _unfilteredRoomsData.Select(viewModel => viewModel.Room).ToList();
            // Pushes the rooms that already exist into the scene, since OnRoomsChanged only sees
            // later changes.
            _scene.ThermalComfort.UpdateRooms(initialRooms);

            // Sets the same three scene flags that OnRoomVisualizationChanged maintains, so the
            // scene starts out consistent with the current visualization state.
            _scene.ThermalComfort.IsHighlightEnabled = !_buildingPerformanceState.IsVisualizationEnabled;
            _scene.IgnoreHitTestOcclusion = !_buildingPerformanceState.IsVisualizationEnabled;
            _scene.IsInteractionEnabled = !_buildingPerformanceState.IsVisualizationEnabled;

            // These handlers end with applicationState.CurrentModeSubscriptionLifetime rather than
            // with Dispose.
            PropertyChangedWeakEventManager.AddHandler(
                _buildingPerformanceState,
                OnRoomVisualizationChanged,
                applicationState.CurrentModeSubscriptionLifetime,
                nameof(BuildingPerformanceState.IsVisualizationEnabled));

            PropertyChangedWeakEventManager.AddHandler(
                _settingsViewModel,
                OnSettingsViewModelPropertyChanged,
                applicationState.CurrentModeSubscriptionLifetime,
                nameof(BuildingPerformanceSettingsViewModel.SelectedBuildingType));

            // Update status if analysis is in progress
            _buildingPerformanceEngine.AnalysisStarted += WeakEventHandler.Build(OnAnalysisStarted,
                applicationState.CurrentModeSubscriptionLifetime,
                handler => _buildingPerformanceEngine.AnalysisStarted -= handler);

            _buildingPerformanceEngine.AnalysisCompleted += WeakEventHandler.Build<BuildingPerformanceAnalysisCompletedEventArgs>(OnAnalysisFinished,
                applicationState.CurrentModeSubscriptionLifetime, handler => _buildingPerformanceEngine.AnalysisCompleted -= handler);

            _buildingPerformanceEngine.AnalysisError += WeakEventHandler.Build<BuildingPerformanceAnalysisErrorEventArgs>(OnAnalysisError,
                applicationState.CurrentModeSubscriptionLifetime, handler => _buildingPerformanceEngine.AnalysisError -= handler);

            // A canceled analysis is handled exactly like a failed one: no result, not in
            // progress, and no longer counted as successful.
            _buildingPerformanceEngine.AnalysisCanceled += WeakEventHandler.Build(OnAnalysisError,
                applicationState.CurrentModeSubscriptionLifetime, handler => _buildingPerformanceEngine.AnalysisCanceled -= handler);

            // If a new version of the scene is available, the analysis result becomes outdated
            PropertyChangedWeakEventManager.AddHandler(
                buildingPerformanceState,
                (s, e) => UpdateAnalysisState(AnalysisStateChangeSource.GeometryMaterial),
                applicationState.CurrentModeSubscriptionLifetime,
                nameof(BuildingPerformanceState.Versions));

            // Initialize room filters
            var statuses = new List<RoomStatusCheckboxItem>();
            // One checkbox per RoomStatus value, in enum declaration order; toggling any of them
            // runs OnRoomFilterCheckedChanged.
            foreach (var roomStatus in Enum.GetValues<RoomStatus>())
            {
                var checkboxItem = new RoomStatusCheckboxItem { RoomStatus = roomStatus };
                statuses.Add(checkboxItem);
                PropertyChangedWeakEventManager.AddHandler(
                    checkboxItem,
                    OnRoomFilterCheckedChanged,
                    this,
                    nameof(RoomFilterCheckboxItem.IsChecked));
            }
            RoomStatuses = statuses.AsReadOnly();

            var roomTypes = new List<RoomTypeCheckboxItem>();
            // The first type checkbox has a null RoomType, so checking it matches rooms with no
            // type assigned, since FilterRoomsData compares the nullable type directly.
            InitRoomTypeCheckboxItem(roomTypes, null);
            // The remaining types are ordered by their display strings, ignoring case, rather than
            // by enum value.
            foreach (var roomType in Enum.GetValues<RoomType>().OrderBy(rt => RoomTypeToStringConverter.Convert(rt), StringComparer.OrdinalIgnoreCase))
                InitRoomTypeCheckboxItem(roomTypes, roomType);
            RoomTypes = roomTypes.AsReadOnly();

            // Keeps the selected filter chips and the checkboxes in sync in the other direction,
            // when a chip is removed from the collection.
            SelectedRoomFilters.CollectionChanged += OnSelectedRoomFiltersCollectionChanged;

            ((INotifyCollectionChanged)_unfilteredRoomsData).CollectionChanged += OnRoomsChanged;

            // Create filtered room data
            RoomsData = new FilteredObservableCollectionView<RoomViewModel>(_unfilteredRoomsData, FilterRoomsData);
            // Any refilter or source change can change the tri-state value, so it is raised on
            // every view change.
            RoomsData.CollectionChanged += (_, _) => RaisePropertyChanged(nameof(SelectDeselectAllRooms));

            // The returned task is not observed by the command.
            AnalyzeCommand = new RelayCommand(_ => AnalyzeAsync(), AnalyzeCommand_CanExecute);
            AssignRoomTypeCommand = new RelayCommand(AssignRoomType_Executed, AssignRoomType_CanExecute);
            CancelBulkAssignCommand = new RelayCommand(CancelBulkAssign_Executed, CancelBulkAssign_CanExecute);
            ClearFiltersCommand = new RelayCommand(ClearFilters_Executed, ClearFilters_CanExecute);
            FocusRoomCommand = new RelayCommand(FocusRoomExecuted);

            PropertyChangedWeakEventManager.AddHandler(
                _sectionToolViewModel,
                SectionToolViewModel_PropertyChanged,
                applicationState.CurrentModeSubscriptionLifetime,
                nameof(SectionToolWindowViewModel.SelectedFloor),
                nameof(SectionToolWindowViewModel.SelectedBuilding));

            // Scene-side selection changes, for example picking rooms in the 3D view, are copied
            // into the room view models.
            CollectionChangedWeakEventManager.AddHandler(
                _scene.ThermalComfort.SelectedItems,
                OnSceneRoomSelectionChanged,
                applicationState.CurrentModeSubscriptionLifetime);

            // A result produced before this view model existed counts as successful, so later
            // changes can still flip it to Invalid; without one, the state keeps its default.
            _successfulAnalysis = buildingPerformanceEngine.LastResult.HasValue;
            if (buildingPerformanceEngine.LastResult.HasValue)
                AnalysisResultState = buildingPerformanceEngine.IsLatestVersion
                    ? AnalysisResultState.Valid
                    : AnalysisResultState.Invalid;
        }

        /// <summary>
        /// Adds one type checkbox and ties its IsChecked handler to this instance's lifetime, in
        /// the same way as the status checkboxes.
        /// </summary>
        private void InitRoomTypeCheckboxItem(List<RoomTypeCheckboxItem> roomTypes, RoomType? roomType)
        {
            var checkboxItem = new RoomTypeCheckboxItem { RoomType = roomType };
            roomTypes.Add(checkboxItem);
            PropertyChangedWeakEventManager.AddHandler(
                checkboxItem,
                OnRoomFilterCheckedChanged,
                this,
                nameof(RoomFilterCheckboxItem.IsChecked));
        }

        /// <summary>
        /// Updates the analysis result state and displays a corresponding message for the current <paramref name="source"/>.
        /// </summary>
        private void UpdateAnalysisState(AnalysisStateChangeSource source)
        {
            // Re-enters itself through Post when called off the dispatcher thread, so the state is
            // only ever set on that thread.
            if (_dispatcher.CheckAccess() == false)
            {
                _dispatcher.Post(new Action(() => UpdateAnalysisState(source)));
                return;
            }

            // Handle "invalid" changes only if the analysis was successful before
            if (_successfulAnalysis == false)
                return;

            // GeometryMaterial and Settings always invalidate a successful result, and
            // AnalysisCompleted always validates. RoomAssignment is two-way: a successful result
            // that was Invalid because a room lacked a type becomes Valid again once every room
            // has one, but only if the engine still reports IsLatestVersion.
            switch (source)
            {
                case AnalysisStateChangeSource.GeometryMaterial:
                case AnalysisStateChangeSource.Settings:
                    AnalysisResultState = AnalysisResultState.Invalid;
                    break;
                case AnalysisStateChangeSource.RoomAssignment:
                    // With one room still untyped, AllRoomTypesAssigned is false and the state is
                    // Invalid whatever the engine version.
                    AnalysisResultState = !AllRoomTypesAssigned || !_buildingPerformanceEngine.IsLatestVersion
                        ? AnalysisResultState.Invalid
                        : AnalysisResultState.Valid;
                    break;
                case AnalysisStateChangeSource.AnalysisCompleted:
                    AnalysisResultState = AnalysisResultState.Valid;
                    break;
            }
        }

        public void Dispose()
        {
            // Ends the per-room subscriptions and the room collection handler; the other handlers
            // are tied to the application's current mode lifetime instead.
            _collectionLifetime.Dispose();
            ((INotifyCollectionChanged)_unfilteredRoomsData).CollectionChanged -= OnRoomsChanged;

            // Removes the rooms from the scene layer and turns off highlighting and occlusion-free
            // hit testing that this view model enabled.
            _scene.ThermalComfort.ClearRooms();
            _scene.ThermalComfort.IsHighlightEnabled = false;
            _scene.IgnoreHitTestOcclusion = false;
        }

        /// <summary>
        /// Maps each room to its scene item by id and asks the scene for a hemisphere-style camera
        /// framing them. A null result, or an API scope without a camera API, leaves the camera
        /// unchanged. Every exception, cancellation included, is logged and not rethrown, so
        /// callers that discard the task lose nothing unobserved.
        /// </summary>
        public async Task FocusCameraOnRoomsAsync(IEnumerable<DetectedRoom> rooms, CancellationToken cancellationToken = default)
        {
            try
            {
                var focusCameraParams = await _scene.GetCameraFocusedOnItemsAsync(
                        rooms.Select(r => _scene.ThermalComfort.GetItem(r.Id)),
                        Scene.CameraFocusStyle.Hemisphere,
                        cancellationToken);

                if (focusCameraParams is not null)
                {
                    using var scope = _eltador.BeginApiScope();
                    if (scope.TryGetCameraApi(out var cameraApi))
                    {
                        // The nullable value is copied into a local because SetCamera takes it by
                        // ref.
                        var cameraParams = focusCameraParams.Value;
                        cameraApi.SetCamera(ref cameraParams, CameraTransitionFlags.DisallowAnimationWithViewChange);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogException(ex);
            }
        }

        private void OnRoomVisualizationChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Invoke runs synchronously on the dispatcher, so the scene flags are updated before
            // the handler returns.
            _dispatcher.Invoke(() =>
            {
                // Only display highlight when hovering and analysis was not performed or was canceled
                _scene.ThermalComfort.IsHighlightEnabled = !_buildingPerformanceState.IsVisualizationEnabled;
                _scene.IgnoreHitTestOcclusion = !_buildingPerformanceState.IsVisualizationEnabled;

                // Block interaction when visualization is applied
                _scene.IsInteractionEnabled = !_buildingPerformanceState.IsVisualizationEnabled;
            });
        }

        private void OnSceneRoomSelectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Re-dispatches itself with InvokeAsync and returns, so room view models are only
            // touched on the dispatcher thread; the task is discarded.
            if (_dispatcher.CheckAccess() == false)
            {
                _ = _dispatcher.InvokeAsync(() => OnSceneRoomSelectionChanged(sender, e));
                return;
            }

            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // Each added scene item is matched to a room view model by room id with a
                    // linear search; items without a matching view model are skipped.
                    foreach (var item in e.NewItems!.OfType<ThermalComfortRoomItem>())
                    {
                        var room = _unfilteredRoomsData.FirstOrDefault(viewModel => viewModel.Room.Id == item.RoomId);
                        if (room is not null)
                            room.IsSelected = true;
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (var item in e.OldItems!.OfType<ThermalComfortRoomItem>())
                    {
                        var room = _unfilteredRoomsData.FirstOrDefault(viewModel => viewModel.Room.Id == item.RoomId);
                        if (room is not null)
                            room.IsSelected = false;
                    }
                    break;
                case NotifyCollectionChangedAction.Reset:
                    // After a reset the event carries no items, so every room's selection is
                    // recomputed from whether the scene's selected items contain its id.
                    foreach (var room in _unfilteredRoomsData)
                        room.IsSelected = _scene.ThermalComfort.SelectedItems.Contains(room.Room.Id);
                    break;
            }
        }

        private void OnRoomFilterChanged()
        {
            // Refilter before recomputing IsFiltered; IsFiltered counts the text filter and any
            // checked checkbox, even if the filter still matches every room.
            RoomsData.Filter();

            IsFiltered = !string.IsNullOrWhiteSpace(_mainFilter) || RoomStatuses.Any(r => r.IsChecked) || RoomTypes.Any(r => r.IsChecked);
        }

        private void OnRoomFilterCheckedChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender is RoomFilterCheckboxItem roomFilter)
            {
                if (roomFilter.IsChecked)
                {
                    // The newly checked item is already in this sequence, so its index there is
                    // where it goes among the chips, keeping SelectedRoomFilters in
                    // statuses-then-types order. For example, with status A and type X as chips,
                    // checking status B gives A, B, X, and B is inserted at index 1.
                    var selectedItems = RoomStatuses.Where(r => r.IsChecked).Cast<RoomFilterCheckboxItem>()
                        .Concat(RoomTypes.Where(r => r.IsChecked).Cast<RoomFilterCheckboxItem>());
                    var insertIndex = selectedItems.IndexOf(roomFilter);
                    SelectedRoomFilters.Insert(insertIndex, roomFilter);

                    // Deselect all non visible rooms
                    RoomsData.Where(r => r.IsSelected && FilterRoomsData(r) == false)
                        .ForEach(r => r.IsSelected = false);
                }
                else
                    SelectedRoomFilters.Remove(roomFilter);

                // Refilters and then re-queries command state, because ClearFiltersCommand depends
                // on the checkbox states.
                OnRoomFilterChanged();
                InvalidateRequerySuggested();
            }
        }

        private void OnSelectedRoomFiltersCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
#pragma warning disable CS8605 // Possible unboxing of type 'System.Collections.IList'.
                // Removing a chip unchecks its checkbox; that runs OnRoomFilterCheckedChanged,
                // whose own Remove then finds nothing left to remove.
                foreach (RoomFilterCheckboxItem filter in e.OldItems!)
                    filter.IsChecked = false;
#pragma warning restore CS8605
            }

            RaisePropertyChanged(nameof(SelectedRoomFilterCount));
        }

        private void SectionToolViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // The subscription is already limited to these two names; the check keeps the handler
            // correct if called with other names.
            if (e.PropertyName == nameof(SectionToolWindowViewModel.SelectedFloor) ||
                e.PropertyName == nameof(SectionToolWindowViewModel.SelectedBuilding))
            {
                OnRoomFilterChanged();
            }
        }

        /// <summary>
        /// All filter groups must pass (AND), but within the status or type group any checked entry
        /// may match (OR). A group with nothing checked does not restrict. For example, with
        /// statuses S1 and S2 and type T checked, a room passes only if its status is S1 or S2 and
        /// its type is T, and then only if MainFilter is blank or found in its name or type display
        /// string.
        /// </summary>
        private bool FilterRoomsData(RoomViewModel data)
        {
            if (_sectionToolViewModel.SelectedFloor != null && data.Floor != _sectionToolViewModel.SelectedFloor)
                return false;

            if (_sectionToolViewModel.SelectedBuilding != null && data.Room.BuildingIndex != _sectionToolViewModel.SelectedBuilding.Index)
                return false;

            if (RoomStatuses.Any(r => r.IsChecked) && RoomStatuses.Any(r => r.IsChecked && r.RoomStatus == data.Status) == false)
                return false;

            if (RoomTypes.Any(r => r.IsChecked) && RoomTypes.Any(r => r.IsChecked && r.RoomType == data.Type) == false)
                return false;

            return string.IsNullOrWhiteSpace(MainFilter) || data.Name.Contains(MainFilter, StringComparison.OrdinalIgnoreCase) || RoomTypeToStringConverter.Convert(data.Type).Contains(MainFilter, StringComparison.OrdinalIgnoreCase);
        }

        private bool AnalyzeCommand_CanExecute(object? parameter)
        {
            // Requires loaded, valid settings and an engine result that is not already up to date,
            // so re-running an analysis on an unchanged scene is disabled.
            return _settingsViewModel.LoadTask.IsCompleted &&
                _settingsViewModel.TryGetSettings(out _) &&
                _buildingPerformanceEngine.IsLatestVersion == false;
        }

        private async Task AnalyzeAsync()
        {
            // The conditions are checked again after awaiting the load, since they may have
            // changed between the can-execute query and execution.
            await _settingsViewModel.LoadTask;

            if (_settingsViewModel.TryGetSettings(out var settings) && settings is not null && _buildingPerformanceEngine.IsLatestVersion == false)
                await _buildingPerformanceEngine.PerformAnalysisAsync(settings);
        }

        private bool AssignRoomType_CanExecute(object? parameter)
        {
            return BulkRoomType is not null && SelectedRoomCount > 0;
        }

        /// <summary>
        /// Assigns BulkRoomType to visible selected rooms whose type differs, saves them in one
        /// SaveRooms call, and raises one world change and one RoomTypeChanged, rather than one per
        /// room through OnRoomChanged. Afterwards bulk mode is left and every visible room is
        /// deselected.
        /// </summary>
        private void AssignRoomType_Executed(object? parameter)
        {
            _isUpdating = true;
            // Rooms already of the target type are excluded, so they are neither changed nor saved
            // again.
            var selectedRooms = RoomsData.Where(r => r.IsSelected && r.Type != BulkRoomType).ToList();
            selectedRooms.ForEach(r => r.Type = BulkRoomType);
            _buildingPerformanceEngine.SaveRooms(selectedRooms);
            _isUpdating = false;

            BulkRoomType = null;
            // These selection changes run after _isUpdating is reset, so they pass through
            // OnRoomChanged normally and refresh counts and commands.
            SelectDeselectAllRooms = false;
            _buildingPerformanceState.OnWorldChanged();

            RoomTypeChanged?.Invoke(this, EventArgs.Empty);
        }

        private bool CancelBulkAssign_CanExecute(object? parameter)
        {
            return BulkRoomType is not null;
        }

        private void CancelBulkAssign_Executed(object? parameter)
        {
            BulkRoomType = null;
            SelectDeselectAllRooms = false;
        }

        private bool ClearFilters_CanExecute(object? parameter)
        {
            // Only the checkboxes count here; a text filter alone does not enable clearing.
            return RoomStatuses.Any(r => r.IsChecked) || RoomTypes.Any(r => r.IsChecked);
        }

        private void ClearFilters_Executed(object? parameter)
        {
            // Each uncheck triggers OnRoomFilterCheckedChanged, which removes the matching chip
            // and refilters, one checkbox at a time.
            RoomStatuses.ForEach(r => r.IsChecked = false);
            RoomTypes.ForEach(r => r.IsChecked = false);
        }

        private void FocusRoomExecuted(object? parameter)
        {
            // Other parameter types are ignored, and the camera task is started without being
            // awaited.
            if (parameter is DetectedRoom room)
                _ = FocusCameraOnRoomsAsync([room]);
        }

        /// <summary>
        /// Subscribes to changes of the <see cref="RoomViewModel.IsSelected"/> and <see cref="RoomViewModel.Type"/> properties.
        /// </summary>
        private void SubscribeToRoomChanges(IEnumerable<RoomViewModel> rooms)
        {
            // Name is watched as well as IsSelected and Type, so renames are saved too. The
            // handlers are registered under the current _collectionLifetime, so disposing that
            // lifetime drops all of them at once.
            rooms.ForEach(room => PropertyChangedWeakEventManager.AddHandler(
                room, OnRoomChanged, _collectionLifetime, nameof(RoomViewModel.IsSelected),
                nameof(RoomViewModel.Type),
                nameof(RoomViewModel.Name)));
        }

        private void OnRoomsChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // New rooms get property handlers and scene items; the scene receives the
                    // DetectedRoom models, not the view models.
                    var newRooms = e.NewItems!.OfType<RoomViewModel>().ToList();
                    var newDetectedRooms = newRooms.Select(viewModel => viewModel.Room).ToList();
                    SubscribeToRoomChanges(newRooms);
                    _scene.ThermalComfort.AddRooms(newDetectedRooms);
                    break;
                case NotifyCollectionChangedAction.Remove:
                    // Only the scene items are removed; the rooms' handlers stay under
                    // _collectionLifetime until the next Reset or Dispose.
                    var oldRooms = e.OldItems!.OfType<RoomViewModel>().ToList();
                    var oldDetectedRooms = oldRooms.Select(viewModel => viewModel.Room).ToList();
                    _scene.ThermalComfort.RemoveRooms(oldDetectedRooms);
                    break;
                case NotifyCollectionChangedAction.Reset:
                    // A reset carries no item lists, so the sender (the room collection itself) is
                    // read in full instead.
                    var allRooms = (IEnumerable<RoomViewModel>)sender!;
                    var allDetectedRooms = allRooms.Select(viewModel => viewModel.Room).ToList();
                    // The old lifetime is disposed before resubscribing so that handlers from the
                    // previous contents are dropped and rooms are not subscribed twice.
                    // UpdateRooms then replaces the scene's set as a whole.
                    _collectionLifetime.Dispose();
                    _collectionLifetime = new WeakSubscriptionLifetime();
                    SubscribeToRoomChanges(allRooms);
                    _scene.ThermalComfort.UpdateRooms(allDetectedRooms);
                    break;
            }

            // Any other collection action only refreshes the derived counts and command state.
            RaiseChangeNotifications();
        }

        private void OnRoomChanged(object? sender, PropertyChangedEventArgs e)
        {
            // We do not want to repeat the logic if this is a response to bulk assignment
            if (_isUpdating)
                return;

            switch (e.PropertyName)
            {
                // Copies list selection onto the matching scene item; rooms without a scene item
                // are skipped.
                case nameof(RoomViewModel.IsSelected):
                    var item = (RoomViewModel)sender!;
                    if (_scene.ThermalComfort.TryGetItem(item.Room.Id, out var sceneItem))
                        sceneItem.IsSelected = item.IsSelected;

                    RaisePropertyChanged(nameof(SelectDeselectAllRooms));
                    break;
                // A manual type change marks the world as changed, saves just that room, and then
                // raises RoomTypeChanged.
                case nameof(RoomViewModel.Type):
                    _buildingPerformanceState.OnWorldChanged();
                    _buildingPerformanceEngine.SaveRooms(new[] { (RoomViewModel)sender! });
                    RoomTypeChanged?.Invoke(this, EventArgs.Empty);
                    break;
                case nameof(RoomViewModel.Name):
                    _buildingPerformanceEngine.SaveRooms(new[] { (RoomViewModel)sender! });
                    break;
            }
            // Raising AllRoomTypesAssigned here re-evaluates the analysis state for room
            // assignment after every room change, including plain selection changes.
            RaiseChangeNotifications();
        }

        private void RaiseChangeNotifications()
        {
            RaisePropertyChanged(nameof(SelectDeselectAllRooms));
            RaisePropertyChanged(nameof(UnassignedRoomTypesCount));
            RaisePropertyChanged(nameof(AllRoomTypesAssigned));
            RaisePropertyChanged(nameof(TotalRoomCount));
            RaisePropertyChanged(nameof(SelectedRoomCount));
            InvalidateRequerySuggested();
        }

        private void InvalidateRequerySuggested()
        {
            // The dispatcher's Invoke is passed as the callback that runs the re-query, so command
            // can-execute state is refreshed on the dispatcher thread.
            RelayCommand.InvalidateRequerySuggested(a => _dispatcher.Invoke(a), null);
        }

        private void OnSettingsViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(BuildingPerformanceSettingsViewModel.SelectedBuildingType))
                RaisePropertyChanged(nameof(SelectedBuildingType));
        }

        private void OnAnalysisStarted(object? sender, EventArgs e)
        {
            // Post queues the update on the dispatcher, whichever thread raised the engine event.
            // While an analysis runs the state is NotAvailable.
            _dispatcher.Post(new Action(() =>
            {
                IsAnalysisInProgress = true;
                AnalysisResultState = AnalysisResultState.NotAvailable;
            }));
        }

        private void OnAnalysisFinished(object? sender, EventArgs e)
        {
            _dispatcher.Post(new Action(() =>
            {
                IsAnalysisInProgress = false;
                // Set before UpdateAnalysisState, because that method returns early unless
                // _successfulAnalysis is true.
                _successfulAnalysis = true;
                UpdateAnalysisState(AnalysisStateChangeSource.AnalysisCompleted);
            }));
        }

        private void OnAnalysisError(object? sender, EventArgs e)
        {
            _dispatcher.Post(new Action(() =>
            {
                AnalysisResultState = AnalysisResultState.NotAvailable;
                IsAnalysisInProgress = false;
                // Cleared so that later geometry, settings or room changes leave the state at
                // NotAvailable instead of marking a result Invalid; only the next completed
                // analysis sets it again.
                _successfulAnalysis = false;
            }));
        }

        protected override void OnPropertyChanged(string? propertyName)
        {
            base.OnPropertyChanged(propertyName);

            // Every raise of AllRoomTypesAssigned, mostly from RaiseChangeNotifications, routes
            // through here into a RoomAssignment state update.
            if (propertyName == nameof(AllRoomTypesAssigned))
                UpdateAnalysisState(AnalysisStateChangeSource.RoomAssignment);
        }
    }
}
