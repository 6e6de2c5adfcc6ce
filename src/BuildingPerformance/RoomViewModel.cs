/*
 * Wraps one detected room for editing and display. It holds an editable name and type, an optional
 * analysis result, and list state such as selection, last-visible flag and sort ordinal. Changing
 * the analysis result re-raises the derived Status and Area. Name and Type edits raise
 * ErrorsChanged so bound editors re-check validation.
 */
using Eltador.BuildingPerformance;
using Eltador.Localization;

using System.Collections;
using System.ComponentModel;

namespace Eltador.ViewModels.BuildingPerformance;

using BuildingPerformance = Eltador.Localization.BuildingPerformance;

public sealed class RoomViewModel :
    ObservableObject,
    INotifyDataErrorInfo
{
    /// <summary>
    /// Inclusive cut-off applied to the analysed room's Comfortable value when deriving Status.
    /// </summary>
    private const double ComfortThreshold = 0.99;

    private string _name;
    private RoomType? _type;
    private AnalyzedRoom? _analyzedRoom;
    private bool _isSelected;
    private bool _isLastVisible;

    public RoomViewModel(DetectedRoom room, FloorViewModel floor)
    {
        _name = room.Name;
        _type = room.Type;

        Room = room;
        Floor = floor;
    }

    public DetectedRoom Room { get; set; }

    public AnalyzedRoom? AnalyzedRoom
    {
        get => _analyzedRoom;
        set
        {
            // The derived properties are raised only when the reference actually changed, so
            // listeners re-read Status and Area.
            if (SetProperty(ref _analyzedRoom, value))
            {
                RaisePropertyChanged(nameof(Status));
                RaisePropertyChanged(nameof(Area));
            }
        }
    }

    public FloorViewModel Floor { get; }

    public string Name
    {
        get => _name ?? string.Empty;
        set
        {
            SetProperty(ref _name, value);
            // Raised on every assignment, even when SetProperty found the value unchanged.
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(nameof(Name)));
        }
    }

    public RoomType? Type
    {
        get => _type;
        set
        {
            SetProperty(ref _type, value);
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(nameof(Type)));
        }
    }

    /// <summary>
    /// Null when there is no analysis or no annual comfort figure. Otherwise, for example, 0.99
    /// gives Passed and 0.985 gives Failed.
    /// </summary>
    public RoomStatus? Status => _analyzedRoom?.AnnualComfort?.Comfortable switch
    {
        >= ComfortThreshold => RoomStatus.Passed,
        < ComfortThreshold  => RoomStatus.Failed,
        _                   => null
    };

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public bool IsLastVisible
    {
        get => _isLastVisible;
        set => SetProperty(ref _isLastVisible, value);
    }

    public int SortOrdinal { get; set; }

    public double Area => Room.Area;

    public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

    /// <summary>
    /// A missing type makes HasErrors true. GetErrors below only yields a message for Name, so a
    /// missing type carries no message text.
    /// </summary>
    public bool HasErrors => string.IsNullOrWhiteSpace(Name) || Name.Length > 500 || !Type.HasValue;

    public IEnumerable GetErrors(string? propertyName)
    {
        // Same name rule as HasErrors: blank, whitespace-only, or longer than 500 characters.
        if (propertyName == nameof(Name) && (string.IsNullOrWhiteSpace(Name) || Name.Length > 500))
        {
            yield return BuildingPerformance.ThermalComfort_Error_InvalidRoomIdFormat;
        }
    }
}
