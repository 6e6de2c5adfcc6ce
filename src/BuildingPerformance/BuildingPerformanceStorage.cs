/*
 * Exposes the building performance data kept as one embedded data object in the CAD document under
 * a fixed Guid. It also raises BuildingPerformanceDataChanged whenever an embedded-data
 * modification event adds, modifies or removes an object with that Guid.
 */
using Eltador.BuildingPerformance;
using Eltador.Cad.EmbeddedData;
using Eltador.ViewModels.SiteContext;

namespace Eltador.ViewModels.BuildingPerformance;

public sealed class BuildingPerformanceStorage : IBuildingPerformanceStorage
{
    /// <summary>
    /// The same Guid creates the singleton store and filters the change events, so both always
    /// refer to the same object.
    /// </summary>
    private static readonly Guid BuildingPerformanceDataId = new("83D23576-12BD-4D9F-BDEA-DC06FBDEF7DB");
    
    public SingletonCadEmbeddedData<BuildingPerformanceData> BuildingPerformanceData { get; }

    public BuildingPerformanceStorage(ICadEmbeddedData cadEmbeddedData, ILogger logger)
    {
        BuildingPerformanceData = new SingletonCadEmbeddedData<BuildingPerformanceData>(
            cadEmbeddedData.BuildingPerformance,
            BuildingPerformanceDataId,
            logger);

        // The handler detaches itself through the lambda given as the last argument.
        cadEmbeddedData.BuildingPerformance.DataObjectsModified += WeakEventHandler.Build<DataObjectsModifiedEventArgs>(
            OnBuildingPerformanceDataChanged,
            this,
            h => cadEmbeddedData.BuildingPerformance.DataObjectsModified -= h);
    }
    
    public event EventHandler? BuildingPerformanceDataChanged;

    private void OnBuildingPerformanceDataChanged(object? sender, DataObjectsModifiedEventArgs e)
    {
        // These sequences are lazy, and Contains stops at the first match.
        IEnumerable<Guid> addedGuids = e.Added.Select(dataObject => dataObject.Identifier.Id);
        IEnumerable<Guid> modifiedGuids = e.Modified.Select(dataObject => dataObject.Identifier.Id);
        IEnumerable<Guid> removedGuids = e.Removed.Select(dataObjectIdentifier => dataObjectIdentifier.Id);

        // Example: Added empty and Modified holding this Guid raises the event once, and a removal
        // raises it too.
        if ((addedGuids.Concat(modifiedGuids).Concat(removedGuids)).Contains(BuildingPerformanceDataId))
        {
            BuildingPerformanceDataChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
