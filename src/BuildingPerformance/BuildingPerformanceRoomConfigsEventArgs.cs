/*
 * Carries the batch of room configuration updates that the engine relays from the driver to
 * listeners.
 */
using Eltador.BuildingPerformance;
using System.Collections.Immutable;

namespace Eltador.ViewModels.BuildingPerformance;

public class BuildingPerformanceRoomConfigsEventArgs(ImmutableArray<RoomConfigUpdate> roomConfigs) : EventArgs
{
    public ImmutableArray<RoomConfigUpdate> RoomConfigs { get; } = roomConfigs;
}
