using System;
using Eltador.ViewModels.SiteContext;

namespace Eltador.ViewModels.BuildingPerformance;

/// <summary>
///     An interface for solving Building Performance related data io.
/// </summary>
public interface IBuildingPerformanceStorage
{
    /// <summary>
    /// Gets the building performance data in case it could be loaded.
    /// </summary>
    public SingletonCadEmbeddedData<BuildingPerformanceData> BuildingPerformanceData { get; }

    /// <summary>
    /// Triggered every time new building performance data is returned by <see cref="BuildingPerformanceData"/>.
    /// </summary>
    event EventHandler? BuildingPerformanceDataChanged;
}
