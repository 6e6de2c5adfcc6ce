/*
 * A room filter checkbox item that carries the room status it stands for.
 */
namespace Eltador.ViewModels.BuildingPerformance;

public sealed class RoomStatusCheckboxItem
    : RoomFilterCheckboxItem
{
    public RoomStatus RoomStatus { get; set; }
}
