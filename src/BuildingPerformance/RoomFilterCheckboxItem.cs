/*
 * Holds a room filter checkbox state and raises change notification through SetProperty when
 * IsChecked changes.
 */
using Eltador.Localization;

namespace Eltador.ViewModels.BuildingPerformance;

public class RoomFilterCheckboxItem
    : ObservableObject
{
    private bool _isChecked;
    public bool IsChecked
    {
        get => _isChecked;
        set => SetProperty(ref _isChecked, value);
    }
}
