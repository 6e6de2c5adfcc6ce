// Stand-in for the CAD host program: one store of data objects inside each document.
using Eltador.Cad.Documents;

namespace Eltador.Cad.EmbeddedData;

public interface ICadEmbeddedDataObjects
{
    event EventHandler<DataObjectsModifiedEventArgs> DataObjectsModified;

    /// <summary>The stored object with the identifier in the document, or null.</summary>
    DataObject? GetStoredData(ICadDocument document, DataObjectIdentifier identifier);

    /// <summary>All objects of this store in the document (every scope).</summary>
    IReadOnlyCollection<DataObject> GetAllStoredData(ICadDocument document);

    /// <summary>Applies the operations in order, as one change, then raises <see cref="DataObjectsModified"/>.</summary>
    Task ExecuteOperationsAsync(ICadDocument document, params CadEmbeddedDataOperation[] operations);

    Task<IEmbeddedDataResetPointToken> CreateResetPointAsync(ICadDocument document);

    /// <summary>Puts the store back to the saved state; false if the token is unknown or its document closed.</summary>
    Task<bool> RestoreResetPointAsync(IEmbeddedDataResetPointToken token);
}

/// <summary>The stores a document keeps for the library, one per kind of data.</summary>
public interface ICadEmbeddedData
{
    ICadEmbeddedDataObjects EltadorViews { get; }
    ICadEmbeddedDataObjects VisualSettingPresets { get; }
    ICadEmbeddedDataObjects LightPresets { get; }
    ICadEmbeddedDataObjects CollaborationIssues { get; }
    ICadEmbeddedDataObjects BuildingPerformance { get; }
    ICadEmbeddedDataObjects SiteContextConfiguration { get; }
    ICadEmbeddedDataObjects SiteContextData { get; }
}
