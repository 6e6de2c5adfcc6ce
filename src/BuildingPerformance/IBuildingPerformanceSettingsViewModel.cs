using System.Threading.Tasks;
using Eltador.BuildingPerformance;

namespace Eltador.ViewModels.BuildingPerformance;

/// <summary>
///     View model interface for the Building Performance Settings.
/// </summary>
public interface IBuildingPerformanceSettingsViewModel
{
    /// <summary>
    ///     Gets the task loading the relevant data for the settings view model.
    /// </summary>
    Task LoadTask { get; }

    /// <summary>
    ///     Gets the current settings.
    /// </summary>
    bool TryGetSettings(out BuildingPerformanceSettings? settings);
}
