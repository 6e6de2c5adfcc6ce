/*
 * A combobox entry for one room type, with a visibility flag that starts true and notifies
 * listeners when it changes.
 */
using Eltador.BuildingPerformance;

namespace Eltador.ViewModels.BuildingPerformance;

public sealed class RoomTypeComboboxItem
    : ObservableObject
{
    private bool _isVisible = true;

    public bool IsVisible
    {
        get => _isVisible;
        set => SetProperty(ref _isVisible, value);
    }

    public RoomType RoomType { get; init; }
}
