/*
 * Presents one detected floor and its rooms as a bindable node with a three-state selection. It
 * watches its room collection and, through weak property-change handlers, each room, then
 * re-raises its derived properties: selection, total area and pass/fail counts. Setting the
 * selection pushes the value down to every room, while a flag mutes the echoes coming back from
 * each room. Group names and tooltips number buildings and levels from one, with levels
 * zero-padded.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Disposables;
using Eltador.BuildingPerformance;
using Eltador.Localization;
using Eltador.ViewModels.BuildingPerformance;

namespace Eltador.ViewModels.BuildingPerformance;

public sealed class FloorViewModel : ObservableObject
{
    public DetectedFloor Floor { get; set; }
    public int LevelIndex { get; }
    public int BuildingIndex { get; }
    
    public ObservableCollection<RoomViewModel> Rooms { get; } = new();
    private string _buildingDisplayName = string.Empty;

    public string BuildingDisplayName
    {
        get => _buildingDisplayName;
        set
        {
            if (SetProperty(ref _buildingDisplayName, value))
            {
                this.RaisePropertyChanged(nameof(GroupName));
                this.RaisePropertyChanged(nameof(Tooltip));
            }
        }
    }
    
    /// <summary>
    /// The value comes from the detected floor's area truncated to a whole number, not from summing
    /// the rooms, even though room changes re-raise it.
    /// </summary>
    public long TotalArea => (long)Floor.Area;
    
    private int _levelPadWidth = 1;

    public int LevelPadWidth
    {
        get => _levelPadWidth;
        set
        {
            if (SetProperty(ref _levelPadWidth, value))
            {
                this.RaisePropertyChanged(nameof(GroupName));
                this.RaisePropertyChanged(nameof(Tooltip));
            }
        }
    }

    /// <summary>
    /// For example, BuildingIndex 0, LevelIndex 4 and LevelPadWidth 2 give "B1_L05".
    /// </summary>
    public string GroupName => $"B{BuildingIndex + 1}_L{(LevelIndex + 1).ToString($"D{LevelPadWidth}")}";
    public string Tooltip => $"{BuildingDisplayName}, {Eltador.Localization.BuildingPerformance.SectionTool_Level_Text} {(LevelIndex + 1).ToString($"D{LevelPadWidth}")}";
    
    private bool _isNameAuto = true;
    public bool IsNameAuto
    {
        get => _isNameAuto;
        set
        {
            if (SetProperty(ref _isNameAuto, value))
                this.RaisePropertyChanged(nameof(DisplayName));
        }
    }
  
    private string _displayName;
    public string DisplayName
    {
        get => _displayName;
        set => SetProperty(ref _displayName, value);
    }
    
    public bool ShowFailedRooms => FailedRoomsCount > 0;
    /// <summary>
    /// Passed rooms are shown only when no room failed, so this flag and ShowFailedRooms are never
    /// both true.
    /// </summary>
    public bool ShowPassedRooms => PassedRoomsCount > 0 && FailedRoomsCount == 0;
    public int PassedRoomsCount => Rooms.Count(room => room.Status == RoomStatus.Passed);
    public int FailedRoomsCount => Rooms.Count(room => room.Status == RoomStatus.Failed);
    
    /// <summary>
    /// This works out to true whenever at least one room has passed or failed.
    /// </summary>
    public bool HasPassFailData => (PassedRoomsCount + FailedRoomsCount) > 0 && (ShowPassedRooms || ShowFailedRooms);
    
    /// <summary>
    /// All rooms selected gives true, none selected gives false, and a mix gives null. With no
    /// rooms, the first All check succeeds and the result is true.
    /// </summary>
    public bool? IsSelected
    {
        get
        {
            if (Rooms.All(r => r.IsSelected))
                return true;
            else if (Rooms.All(r => !r.IsSelected))
                return false;
            else
                return null;
        }
        set
        {
            // A null assignment is ignored, and IsSelected is raised once only after every room
            // has been updated.
            if (value != null)
            {
                OnIsCheckedChanged(value.Value);
                this.RaisePropertyChanged(nameof(IsSelected));
            }
        }
    }

    public FloorViewModel(DetectedFloor floor, string buildingDisplayName)
    {
        Floor = floor;
        LevelIndex = floor.Level;
        BuildingIndex = floor.BuildingIndex;
        BuildingDisplayName = buildingDisplayName;
        // Rooms is empty at this point, so only rooms added later get hooked up through
        // OnRoomsChanged.
        Rooms.CollectionChanged += OnRoomsChanged;
    }

    public override string ToString()
    {
        return DisplayName;
    }

    private bool _isUpdating;
    
    /// <summary>
    /// While the flag is set, OnRoomChanged ignores each room's own notification; the disposable
    /// clears the flag even if a room setter throws.
    /// </summary>
    private void OnIsCheckedChanged( bool newValue )
    {
        _isUpdating = true;
        using var _ = Disposable.Create(() => _isUpdating = false);

        Rooms.ForEach(room => room.IsSelected = newValue);
    }

    /// <summary>
    /// For example, 12 floors give a pad width of 2, so level 0 becomes "01".
    /// </summary>
    public void AdjustName(int floors)
    {
        var padWidth = floors.ToString().Length;
        DisplayName = (Floor.Level + 1).ToString($"D{padWidth}");
    }
    
    private void OnRoomsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        switch (e.Action)
        {
            case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
                // Only Add and Reset attach handlers; every other action just re-raises the
                // derived properties below.
                e.NewItems?.Cast<RoomViewModel>().ForEach(room =>
                {
                    PropertyChangedWeakEventManager.AddHandler(room, OnRoomChanged, this);
                });
                break;
            case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
                ((IList<RoomViewModel>)sender!).ForEach(room =>
                {
                    PropertyChangedWeakEventManager.AddHandler(room, OnRoomChanged, this);
                });
                break;
            default:
                break;
        }
        RaisePropertyChanged(nameof(IsSelected));
        RaisePropertyChanged(nameof(TotalArea));
        UpdatePassFailedRoomsState();
    }
    
    private void OnRoomChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_isUpdating) return;
        
        switch (e.PropertyName)
        {
            // This matches the room's IsSelected property by name, since both properties share it.
            case nameof(IsSelected):
                RaisePropertyChanged(nameof(IsSelected));
                break;
            case nameof(RoomViewModel.Area):
                RaisePropertyChanged(nameof(TotalArea));
                break;
            case nameof(RoomViewModel.Status):
                UpdatePassFailedRoomsState();
                break;
            default:
                break;
        }
    }
    
    /// <summary>
    /// The counts are recomputed on every read, so raising these names makes bindings recount the
    /// rooms.
    /// </summary>
    private void UpdatePassFailedRoomsState()
    {
        RaisePropertyChanged(nameof(FailedRoomsCount));
        RaisePropertyChanged(nameof(PassedRoomsCount));
        RaisePropertyChanged(nameof(ShowPassedRooms));
        RaisePropertyChanged(nameof(ShowFailedRooms));
        RaisePropertyChanged(nameof(HasPassFailData));
    }
}
