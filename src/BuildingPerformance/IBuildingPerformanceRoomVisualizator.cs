using System.ComponentModel;

namespace Eltador.ViewModels.BuildingPerformance;

/// <summary>
/// Interface for managing room visualization in Building Performance features.
/// </summary>
public interface IBuildingPerformanceRoomVisualizator : INotifyPropertyChanged
{
    /// <summary>
    /// Gets or sets the active energy type for visualization.
    /// </summary>
    RoomEnergyType? ActiveEnergyType { get; set; }

    /// <summary>
    /// Gets whether room visualization is currently enabled.
    /// </summary>
    bool IsEnabled { get; }

    /// <summary>
    /// Enables room visualization.
    /// </summary>
    void EnableVisualization();

    /// <summary>
    /// Disables room visualization and clears active energy state.
    /// </summary>
    void DisableVisualization();

    /// <summary>
    /// Checks if all room values for the specified energy type are zero.
    /// </summary>
    /// <param name="energyType">The energy type to check.</param>
    /// <returns>True if all values are zero, false otherwise.</returns>
    bool IsEnergyTypeDataZero(RoomEnergyType energyType);
}
