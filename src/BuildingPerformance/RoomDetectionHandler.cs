/*
 * Keeps the building, floor and room view models in step with the building performance engine's
 * room detections and analysis results. HandleRoomDetection first rebuilds index maps from a
 * detection. It then reconciles Buildings, their floors and each floor's rooms in place, reusing
 * view models that match by id, and keeps FlatRoomDictionary in detection order beside them.
 * Analysis results are copied onto those view models by position, but only while at least one room
 * exists and every room has a type. Engine events come through weak handlers, and detection and
 * completion events are re-run on the dispatcher thread before any collection is touched.
 */
using Eltador.Collections;
using Eltador.BuildingPerformance;
using System.Collections.ObjectModel;
using Eltador.Localization;

namespace Eltador.ViewModels.BuildingPerformance;

public class RoomDetectionHandler
{
    private readonly IDispatcher _dispatcher;
    private readonly IBuildingPerformanceEngine _buildingPerformanceEngine;
    /// <summary>
    /// Maps a building index to the number of detected floors in it; MapResults rebuilds it.
    /// </summary>
    private readonly Dictionary<int, int> _buildingFloorCount = new();
    /// <summary>
    /// Despite its name, maps a global floor index to that floor's 0-based position within its own
    /// building, in detection order.
    /// </summary>
    private readonly Dictionary<int, int> _floorIndexToBuildingIndex = new();

    /// <summary>
    /// Maps a building index, then a floor position within that building, to the number of detected
    /// rooms on that floor; Phase 2 of HandleRooms trims each floor to this count.
    /// </summary>
    private readonly Dictionary<int, Dictionary<int, int>> _floorRoomCount = new();
    /// <summary>
    /// Maps a global room index to the room's 0-based position on its floor; rooms whose floor is
    /// not mapped get no entry.
    /// </summary>
    private readonly Dictionary<int, int> _roomIndexToFloorIndex = new();

    /// <summary>
    /// Holds every room view model keyed by room id; HandleRooms keeps it in the detection's room
    /// order so UpdateRoomAnalysisData can pair entries by position.
    /// </summary>
    internal readonly OrderedDictionary<RoomId, RoomViewModel> FlatRoomDictionary = new();
    /// <summary>
    /// Stores the sort ordinal given to each room id. It is kept across detections so a surviving
    /// room keeps its place, and it is dropped when the room is removed.
    /// </summary>
    private readonly Dictionary<RoomId, int> _ordinalById = new();
    /// <summary>
    /// Holds the highest ordinal handed out per building index and floor position; it only grows,
    /// so removed rooms never free their numbers.
    /// </summary>
    private readonly Dictionary<(int bIdx, int fIdx), int> _lastOrdinalPerFloor = new();
    /// <summary>
    /// Maps a global floor index to the floor's 1-based rank by elevation within its building.
    /// </summary>
    private readonly Dictionary<int, int> _floorSeqByGlobalFloorIndex = new();

    public event EventHandler? RoomsChanged;
    public ObservableCollection<BuildingViewModel> Buildings { get; } = new ObservableCollection<BuildingViewModel>();
    public SortedObservableCollectionView<RoomViewModel> Rooms { get; }
    /// <summary>
    /// True only when at least one room exists and every room has a type; UpdateRoomAnalysisData
    /// applies results only while this is set.
    /// </summary>
    public bool HasValidThermalComfort { get; private set; }

    public RoomDetectionHandler(
        IApplicationState applicationState,
        IDispatcher dispatcher,
        IBuildingPerformanceEngine buildingPerformanceEngine,
        IBuildingPerformanceSettingsViewModel settingsViewModel)
    {
        _dispatcher = dispatcher;
        _buildingPerformanceEngine = buildingPerformanceEngine;

        // The view reads FlatRoomDictionary's values and orders them with SortRooms.
        Rooms = new SortedObservableCollectionView<RoomViewModel>(
            FlatRoomDictionary.Values,
            SortRooms);

        // The last detection is applied first so that HasValidThermalComfort is set before the
        // last result is applied below.
        if (_buildingPerformanceEngine.LastRoomDetection != null)
            HandleRoomDetection(_buildingPerformanceEngine.LastRoomDetection.Value);

        if (_buildingPerformanceEngine.LastResult != null)
        {
            UpdateRoomAnalysisData(_buildingPerformanceEngine.LastResult.Value);
        }

        // Each handler is tied to the current mode's subscription lifetime and is given its own
        // unsubscribe action.
        _buildingPerformanceEngine.RoomsDetected += WeakEventHandler.Build<BuildingPerformanceRoomDetectionEventArgs>(OnRoomsDetected, applicationState.CurrentModeSubscriptionLifetime, h => _buildingPerformanceEngine.RoomsDetected -= h);
        _buildingPerformanceEngine.AnalysisCompleted += WeakEventHandler.Build<BuildingPerformanceAnalysisCompletedEventArgs>(OnAnalysisCompleted, applicationState.CurrentModeSubscriptionLifetime, h => _buildingPerformanceEngine.AnalysisCompleted -= h);
        // Cancellation and errors both clear analysis data and the thermal comfort flag.
        _buildingPerformanceEngine.AnalysisCanceled += WeakEventHandler.Build(NullifyAnalysisData, applicationState.CurrentModeSubscriptionLifetime, h => _buildingPerformanceEngine.AnalysisCanceled -= h);
        _buildingPerformanceEngine.AnalysisError += WeakEventHandler.Build<BuildingPerformanceAnalysisErrorEventArgs>(NullifyAnalysisData, applicationState.CurrentModeSubscriptionLifetime, h => _buildingPerformanceEngine.AnalysisError -= h);
        _buildingPerformanceEngine.RoomConfigsChanged += WeakEventHandler.Build<BuildingPerformanceRoomConfigsEventArgs>(RoomConfigsChanged, applicationState.CurrentModeSubscriptionLifetime, h => _buildingPerformanceEngine.RoomConfigsChanged-= h);

        // With no earlier detection, a detection starts on a thread-pool task once settings have
        // loaded, and only if settings are available; its result arrives through OnRoomsDetected.
        if (_buildingPerformanceEngine.LastRoomDetection == null)
            Task.Run(async () =>
            {
                await settingsViewModel.LoadTask;
                if (settingsViewModel.TryGetSettings(out var settings))
                    await _buildingPerformanceEngine.DetectAsync();
            });
    }

    /// <summary>
    /// Clears all analysis values and the flag, so results are ignored until a detection or a room
    /// config change sets the flag again.
    /// </summary>
    private void NullifyAnalysisData(object? sender, EventArgs e)
    {
        SetAllAnalysisDataToNull();
        HasValidThermalComfort = false;
    }
    private void SetAllAnalysisDataToNull()
    {
        foreach (var building in Buildings)
            building.AnalyzedBuilding = null;

        foreach (var room in FlatRoomDictionary.Values)
            room.AnalyzedRoom = null;
    }

    private void OnAnalysisCompleted(object? sender, BuildingPerformanceAnalysisCompletedEventArgs e)
    {
        // Events may arrive on another thread, so the call is re-run synchronously on the
        // dispatcher thread and this invocation returns.
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.Invoke(() => OnAnalysisCompleted(sender, e));
            return;
        }
        UpdateRoomAnalysisData(e.Result);
    }

    /// <summary>
    /// Pairs result buildings and rooms with Buildings and FlatRoomDictionary by index, so both
    /// must be in detection order; for example, result.Rooms[2] goes to the third flat entry.
    /// </summary>
    private void UpdateRoomAnalysisData(Eltador.BuildingPerformance.AnalysisResult result)
    {
        if (HasValidThermalComfort)
        {
            for (int i = 0; i < result.Buildings.Length; i++)
                Buildings[i].AnalyzedBuilding = result.Buildings[i];

            for (int i = 0; i < result.Rooms.Length; ++i)
                FlatRoomDictionary.GetAt(i).Value.AnalyzedRoom = result.Rooms[i];
        }
        else
            SetAllAnalysisDataToNull();

    }

    private void OnRoomsDetected(object? sender, BuildingPerformanceRoomDetectionEventArgs e)
    {
         // Re-dispatched like OnAnalysisCompleted, since reconciling changes observable
         // collections.
         if (!_dispatcher.CheckAccess())
        {
            _dispatcher.Invoke(() => OnRoomsDetected(sender, e));
            return;
        }
         HandleRoomDetection(e.Result);
    }

    /// <summary>
    /// Applies name and type changes to rooms by id; configs for unknown ids are ignored.
    /// </summary>
    private void RoomConfigsChanged(object? sender, BuildingPerformanceRoomConfigsEventArgs e)
    {
        foreach (var roomConfig in e.RoomConfigs)
        {
            // SingleOrDefault throws if two rooms share the id.
            var room = Rooms.SingleOrDefault(r => r.Room.Id == roomConfig.Id);
            if (room is null)
                continue;

            // A null or empty name keeps the current name, while the type is always overwritten,
            // even with null.
            if (!string.IsNullOrEmpty(roomConfig.Name))
                room.Name = roomConfig.Name;

            room.Type = roomConfig.Type;
        }

        // Typing the last untyped room turns the flag on, but analysis data is only reapplied on
        // the next completed analysis.
        HasValidThermalComfort = Rooms.Count > 0 && !Rooms.Any(r => r.Type == null);
    }

    /// <summary>
    /// Reconciles view models with a new detection; each step reads state that the steps before it
    /// built, so the order matters.
    /// </summary>
    internal void  HandleRoomDetection(RoomDetectionResult result)
    {
        // MapResults must run first, because every later step reads its per-building and per-floor
        // maps.
        MapResults(result);
        ComputeBuildingAndFloorCodes(result);
        // Buildings are aligned to result order before floors, since HandleFloors finds a floor's
        // building by position.
        HandleBuildings(result);
        HandleFloors(result);
        HandleRooms(result);
        SortFloors();
        Rooms.Sort();

        HasValidThermalComfort = Rooms.Count > 0 && !Rooms.Any(r => r.Type == null);
        RoomsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Rebuilds the four index maps. For example, floors with building indices [0, 1, 0] get
    /// positions 0, 0 and 1, with counts {0: 2, 1: 1}; rooms are numbered the same way per floor.
    /// </summary>
    private void MapResults(RoomDetectionResult result)
    {
        _buildingFloorCount.Clear();
        _floorIndexToBuildingIndex.Clear();
        for (int floorIdx = 0; floorIdx < result.Floors.Length; ++floorIdx)
        {
            var floor = result.Floors[floorIdx];
            var bIdx = floor.BuildingIndex;

            // When the key is missing, fCounter stays 0, so a building's first floor gets position
            // 0.
            if (_buildingFloorCount.TryGetValue(bIdx, out var fCounter))
                _buildingFloorCount[bIdx] = fCounter + 1;
            else
                _buildingFloorCount[bIdx] = 1;

            _floorIndexToBuildingIndex[floorIdx] = fCounter;
        }

        _floorRoomCount.Clear();
        _roomIndexToFloorIndex.Clear();
        for (int roomIdx = 0; roomIdx < result.Rooms.Length; ++roomIdx)
        {
            var room = result.Rooms[roomIdx];
            // Rooms whose floor index is not among the detected floors are left out of both room
            // maps.
            if (!_floorIndexToBuildingIndex.TryGetValue(room.FloorIndex, out var fIdx))
                continue;

            if (!_floorRoomCount.TryGetValue(room.BuildingIndex, out var roomInFloorCounter))
            {
                roomInFloorCounter = new Dictionary<int, int>();
                _floorRoomCount[room.BuildingIndex] = roomInFloorCounter;
            }
            if (roomInFloorCounter.TryGetValue(fIdx, out var roomCounter))
                roomInFloorCounter[fIdx] = roomCounter + 1;
            else
                roomInFloorCounter[fIdx] = 1;

            // roomCounter is the count before this room was added, which is its 0-based position
            // on the floor.
            _roomIndexToFloorIndex[roomIdx] = roomCounter;
        }
    }

    /// <summary>
    /// Removes, inserts and moves building view models so Buildings follows result order, reusing
    /// view models whose id is still present.
    /// </summary>
    private void HandleBuildings(RoomDetectionResult result)
    {
        // Map the current buildings collection for quick lookup
        var existingBuildingsById = Buildings.ToDictionary(b => b.Building.Id);
        // Starts with all existing ids and strikes out each one found in the result; the loop
        // stops early once none remain.
        var removedBuildingIds = existingBuildingsById.Keys.ToHashSet();

        // Collect the ids of existing buildings that are no longer present
        foreach (var building in result.Buildings)
        {
            if (removedBuildingIds.Contains(building.Id))
                removedBuildingIds.Remove(building.Id);

            if (removedBuildingIds.Count == 0)
                break;
        }

        // Remove existing buildings that are no longer present
        // from the buildings collection and also update the indices
        var removedBuildings = 0;
        if (removedBuildingIds.Count > 0)
        {
            for (int i = 0; i < Buildings.Count; ++i)
            {
                if (removedBuildingIds.Contains(Buildings[i].Building.Id))
                {
                    // A removed building's rooms are also taken out of the flat dictionary so they
                    // leave Rooms.
                    Buildings[i].Floors.ForEach(floor =>
                    {
                        floor.Rooms.ForEach(room => FlatRoomDictionary.Remove(room.Room.Id));
                    });
                    Buildings.RemoveAt(i);
                    ++removedBuildings;
                    // Stepping back keeps the building that shifted into this slot from being
                    // skipped.
                    --i;
                }
                else
                    Buildings[i].Index -= removedBuildings;
            }
        }

        // Update / Insert / Move the rest of the buildings accordingly
        // so that the index will match the actual list of buildings
        removedBuildings = 0;
        for (int i = 0; i < result.Buildings.Length; ++i)
        {
            // An unknown id, or running past the end of the list, inserts a new view model at i.
            if (Buildings.Count <= i || !existingBuildingsById.TryGetValue(result.Buildings[i].Id, out var existingBuilding))
            {
                Buildings.Insert(i, new BuildingViewModel(result.Buildings[i]));
                ++removedBuildings;
                Buildings[i].Index = i;
                continue;
            }
            // The existing view model is moved to i and then given the new data and index;
            // positions before i are already final.
            var newIndex = Buildings.IndexOf(existingBuilding);

            if (newIndex != i)
            {
                Buildings.Move(newIndex, i);
                ++removedBuildings;
            }

            Buildings[i].Building = result.Buildings[i];

            Buildings[i].Index = i;
        }
    }

    /// <summary>
    /// Matches each detected floor to a floor view model by its position within its building, then
    /// drops floors, and their rooms, beyond each building's new floor count.
    /// </summary>
    private void HandleFloors(RoomDetectionResult result)
    {
        for (int floorIdx = 0; floorIdx < result.Floors.Length; ++floorIdx)
        {
            var floor = result.Floors[floorIdx];
            var building = Buildings[floor.BuildingIndex];
            var buildingFloors = building.FloorsInternal;
            var floorIndexOfBuilding = _floorIndexToBuildingIndex[floorIdx];

            // A building's floors are visited in rising position, so when the list is short the
            // added floor lands exactly at floorIndexOfBuilding.
            if (buildingFloors.Count <= floorIndexOfBuilding)
                buildingFloors.Add(new FloorViewModel(floor, building.DisplayName));
            else
            {
                var existingFloor = buildingFloors[floorIndexOfBuilding];
                existingFloor.Floor = floor;
                existingFloor.BuildingDisplayName = building.DisplayName;
            }
            var buildingFloor = buildingFloors[floorIndexOfBuilding];

            var buildingFloorCount = _buildingFloorCount[floor.BuildingIndex];
            // A building with 10 or more floors gets width 2; for example, 12 floors give 2 and 9
            // floors give 1.
            buildingFloor.LevelPadWidth = buildingFloorCount > 9 ? 2 : 1;
            buildingFloor.AdjustName(_buildingFloorCount[floor.BuildingIndex]);
        }

        for (int i = 0; i < Buildings.Count; ++i)
        {
            var buildingFloors = Buildings[i].FloorsInternal;
            // A building with no detected floors loses all its floors and their rooms.
            if (!_buildingFloorCount.ContainsKey(i))
            {
                buildingFloors.ForEach(f =>
                {
                    f.Rooms.ForEach(r => FlatRoomDictionary.Remove(r.Room.Id));
                });
                buildingFloors.Clear();
                continue;
            }

            // Surplus floors are cut from the end, after their rooms are removed from the flat
            // dictionary.
            while (buildingFloors.Count > _buildingFloorCount[i])
            {
                buildingFloors[buildingFloors.Count - 1].Rooms.ForEach(r => FlatRoomDictionary.Remove(r.Room.Id));
                buildingFloors.RemoveAt(buildingFloors.Count - 1);
            }
        }
    }

    private void HandleRooms(RoomDetectionResult result)
    {
        // Gathers rooms that get a default name in Phase 3, so the engine can save them.
        var allAccessibleRooms = new List<RoomViewModel>();

        // Phase 1: For each detected room, locate its floor/building and insert it in order,
        // and also ensure ordinal assignment happens early so newly added rooms are sortable.
        for (int roomIdx = 0; roomIdx < result.Rooms.Length; ++roomIdx)
        {
            var room = result.Rooms[roomIdx];
            if (!_roomIndexToFloorIndex.TryGetValue(roomIdx, out var roomIdxOnFloor))
                continue;

            if (!_floorIndexToBuildingIndex.TryGetValue(room.FloorIndex, out var fIdx))
                continue;

            var floorVm = Buildings[room.BuildingIndex].FloorsInternal[fIdx];
            var floorRooms = floorVm.Rooms;

            // Find existing
            var existingIndex = -1;
            for (var idx = 0; idx < floorRooms.Count; idx++)
            {
                if (floorRooms[idx].Room.Id == room.Id)
                {
                    existingIndex = idx;
                    break;
                }
            }
            // Rooms are processed in detection order, so moving or inserting at roomIdxOnFloor
            // leaves earlier positions fixed and pushes leftover rooms to the end for Phase 2.
            if (existingIndex >= 0)
            {
                if (existingIndex != roomIdxOnFloor)
                    floorRooms.Move(existingIndex, roomIdxOnFloor);

                var roomVM = floorRooms[roomIdxOnFloor];
                roomVM.Room = room;
                roomVM.Type = room.Type;
                // An existing ordinal comes back unchanged, so a reused room keeps its sort place.
                roomVM.SortOrdinal = GetOrAssignOrdinalFor(room);

                if (!string.IsNullOrWhiteSpace(room.Name))
                    roomVM.Name = room.Name;

                var existingIndexInFlatRoomDictionary = FlatRoomDictionary.IndexOf(room.Id);
                // Swaps the entries at roomIdx and at the room's current index. For example, with
                // [A, B, C] and C due at 0: removing A gives [B, C], A is written over slot 1, and
                // inserting C at 0 gives [C, B, A].
                if (existingIndexInFlatRoomDictionary > roomIdx)
                {
                    var swapRoom = FlatRoomDictionary.GetAt(roomIdx);
                    FlatRoomDictionary.RemoveAt(roomIdx);

                    FlatRoomDictionary.SetAt(existingIndexInFlatRoomDictionary - 1, swapRoom.Key, swapRoom.Value);

                    FlatRoomDictionary.Insert(roomIdx, room.Id, roomVM);
                }
            }
            else
            {
                var newRoom = new RoomViewModel(room, floorVm)
                {
                    SortOrdinal = GetOrAssignOrdinalFor(room)
                };
                if (!string.IsNullOrWhiteSpace(room.Name))
                    newRoom.Name = room.Name;
                floorRooms.Insert(roomIdxOnFloor, newRoom);

                // The id may already be present when the room was on another floor before; its
                // entry then points at the new view model in place.
                if (!FlatRoomDictionary.ContainsKey(room.Id))
                    FlatRoomDictionary.Insert(roomIdx, room.Id, newRoom);
                else
                    FlatRoomDictionary[room.Id] = newRoom;
            }
        }

        // Phase 2: Remove stale rooms for each floor (rooms present in UI but not in detection)
        for (int bIdx = 0; bIdx < Buildings.Count; ++bIdx)
        {
            for (int fIdx = 0; fIdx < Buildings[bIdx].FloorsInternal.Count; ++fIdx)
            {
                var floorRooms = Buildings[bIdx].FloorsInternal[fIdx].Rooms;
                // Having no expected count for this building and floor position means the floor
                // has no detected rooms.
                if (!_floorRoomCount.TryGetValue(bIdx, out var floorCountByBuilding) || !floorCountByBuilding.TryGetValue(fIdx, out var expectedCount))
                {
                    // Floor removed entirely – purge
                    foreach (var roomVM in floorRooms)
                    {
                        FlatRoomDictionary.Remove(roomVM.Room.Id);
                        _ordinalById.Remove(roomVM.Room.Id);
                    }
                    floorRooms.Clear();
                    continue;
                }

                while (floorRooms.Count > expectedCount)
                {
                    var last = floorRooms[floorRooms.Count - 1];
                    floorRooms.RemoveAt(floorRooms.Count - 1);
                    // The same id may now map to a newer view model placed on another floor in
                    // Phase 1, so the flat entry is removed only if it is this exact instance.
                    if (FlatRoomDictionary.TryGetValue(last.Room.Id, out var flatInstance) && ReferenceEquals(last, flatInstance))
                        FlatRoomDictionary.Remove(last.Room.Id);

                    _ordinalById.Remove(last.Room.Id);
                }
            }
        }

        // Phase 3: Give unnamed rooms default numeric names per floor, in ordinal order
        for (int bIdx = 0; bIdx < Buildings.Count; ++bIdx)
        {
            for (int fIdx = 0; fIdx < Buildings[bIdx].FloorsInternal.Count; ++fIdx)
            {
                var floorRooms = Buildings[bIdx].FloorsInternal[fIdx].Rooms;
                // Ordering by ordinal hands out default numbers in the order rooms were first seen
                // on the floor.
                var accessible = new List<RoomViewModel>(floorRooms.OrderBy(r => r.SortOrdinal));
                if (accessible.Count == 0) continue;

                // Collect names that are already valid positive numbers so that we
                // avoid generating duplicates when assigning default numbers.
                var usedNumericNames = new HashSet<int>();
                foreach (var r in accessible)
                {
                    if (string.IsNullOrWhiteSpace(r.Name)) continue;
                    // Names made only of digits that parse to a positive int are reserved; for
                    // example, "007" reserves 7, while digit strings too long for int reserve
                    // nothing.
                    if (System.Linq.Enumerable.All(r.Name, char.IsDigit) && int.TryParse(r.Name, out var val) && val > 0)
                        usedNumericNames.Add(val);
                }

                var number = 1;
                foreach (var room in accessible)
                {
                    if (!string.IsNullOrWhiteSpace(room.Name))
                        continue;

                    // Each unnamed room takes the smallest unused number, written with at least
                    // two digits; with 1 and 3 taken, three unnamed rooms get 02, 04 and 05.
                    while (usedNumericNames.Contains(number))
                        number++;

                    room.Name = number.ToString("D2");
                    usedNumericNames.Add(number);
                    allAccessibleRooms.Add(room);
                    number++;
                }
            }
        }

        // Only rooms given a default name are saved, and only when there is at least one.
        if (allAccessibleRooms.Count > 0)
            _buildingPerformanceEngine.SaveRooms(allAccessibleRooms);
    }

    /// <summary>
    /// Returns the id's stored ordinal or assigns the next one on its floor; the first new room on
    /// a floor gets 1, since a missing counter reads as 0.
    /// </summary>
    private int GetOrAssignOrdinalFor(DetectedRoom room)
    {
        if (_ordinalById.TryGetValue(room.Id, out var existing))
            return existing;

        var key = GetFloorKey(room);
        _lastOrdinalPerFloor.TryGetValue(key, out var last);
        var next = last + 1;
        _lastOrdinalPerFloor[key] = next;
        _ordinalById[room.Id] = next;
        return next;
    }

    /// <summary>
    /// Keys a floor by building index and position within the building, not by global floor index;
    /// the indexer throws if the room's floor was not mapped.
    /// </summary>
    private (int bIdx, int fIdx) GetFloorKey(DetectedRoom room)
    {
        var fIdx = _floorIndexToBuildingIndex[room.FloorIndex];
        return (room.BuildingIndex, fIdx);
    }

    /// <summary>
    /// Numbers each building's floors 1 to n by rising elevation, keyed by global floor index;
    /// OrderBy is stable, so floors at equal elevation keep detection order.
    /// </summary>
    void ComputeBuildingAndFloorCodes(RoomDetectionResult result)
    {
        _floorSeqByGlobalFloorIndex.Clear();
        for (int buildingIndex = 0; buildingIndex < result.Buildings.Length; buildingIndex++)
        {
            var floors = result.Floors
                .Select((floor, globalIdx) => (f: floor, globalIdx))
                .Where(x => x.f.BuildingIndex == buildingIndex)
                .OrderBy(x => x.f.Elevation)
                .ToList();
            var floorCount = floors.Count;
            for (var seq = 1; seq <= floorCount; seq++)
            {
                var globalIdx = floors[seq - 1].globalIdx;
                _floorSeqByGlobalFloorIndex[globalIdx] = seq;
            }
        }
    }

    private void SortFloors()
    {
        for (int bIdx = 0; bIdx < Buildings.Count; ++bIdx)
            Buildings[bIdx].Floors.Sort();
    }
    /// <summary>
    /// Orders rooms by building index, then global floor index, then ordinal; a room on floor 0
    /// with ordinal 5 comes before one on floor 1 with ordinal 1.
    /// </summary>
    private int SortRooms(RoomViewModel firstRoom, RoomViewModel secondRoom)
    {
        var dif = firstRoom.Room.BuildingIndex.CompareTo(secondRoom.Room.BuildingIndex);
        if (dif != 0)
            return dif;

        dif = firstRoom.Room.FloorIndex.CompareTo(secondRoom.Room.FloorIndex);
        if (dif != 0)
            return dif;

        return firstRoom.SortOrdinal.CompareTo(secondRoom.SortOrdinal);
    }
}
