/*
 * A room filter checkbox item that carries a nullable room type to filter by.
 */
using Eltador.BuildingPerformance;

namespace Eltador.ViewModels.BuildingPerformance;

public sealed class RoomTypeCheckboxItem
    : RoomFilterCheckboxItem
{
    public RoomType? RoomType { get; set; }
}
