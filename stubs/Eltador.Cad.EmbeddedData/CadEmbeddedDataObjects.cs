// Stand-in for the CAD host program: an in-memory store of data objects per document.
using Eltador.Cad.Documents;

namespace Eltador.Cad.EmbeddedData;

/// <summary>
/// Keeps the objects of one store for every document in memory. What is written for a document is
/// read back for that document only; a closed document refuses reads and writes.
/// </summary>
public class CadEmbeddedDataObjects : ICadEmbeddedDataObjects
{
    private readonly object _lock = new();
    private readonly Dictionary<ICadDocument, Dictionary<DataObjectIdentifier, DataObject>> _documents =
        new(ReferenceEqualityComparer.Instance);

    public CadEmbeddedDataObjects(string name)
    {
        Name = name;
    }

    /// <summary>Name of the store, as the host shows it.</summary>
    public string Name { get; }

    public event EventHandler<DataObjectsModifiedEventArgs>? DataObjectsModified;

    public DataObject? GetStoredData(ICadDocument document, DataObjectIdentifier identifier)
    {
        CheckDocument(document);
        lock (_lock)
        {
            return _documents.TryGetValue(document, out var objects) && objects.TryGetValue(identifier, out var o) ? o : null;
        }
    }

    public IReadOnlyCollection<DataObject> GetAllStoredData(ICadDocument document)
    {
        CheckDocument(document);
        lock (_lock)
        {
            return _documents.TryGetValue(document, out var objects) ? objects.Values.ToArray() : Array.Empty<DataObject>();
        }
    }

    public Task ExecuteOperationsAsync(ICadDocument document, params CadEmbeddedDataOperation[] operations)
    {
        ArgumentNullException.ThrowIfNull(operations);
        CheckDocument(document);
        if (!document.SupportsEmbeddedData)
            throw new InvalidOperationException($"The document '{document.Name}' cannot store data.");

        var added = new Dictionary<DataObjectIdentifier, DataObject>();
        var modified = new Dictionary<DataObjectIdentifier, DataObject>();
        var removed = new HashSet<DataObjectIdentifier>();
        lock (_lock)
        {
            if (!_documents.TryGetValue(document, out var objects))
                _documents[document] = objects = new Dictionary<DataObjectIdentifier, DataObject>();

            foreach (CadEmbeddedDataOperation operation in operations)
            {
                switch (operation)
                {
                    case SetEmbeddedDataOperation set:
                        DataObject dataObject = set.DataObject ?? throw new ArgumentException("A set operation needs a data object.", nameof(operations));
                        DataObjectIdentifier id = dataObject.Identifier;
                        bool existed = objects.ContainsKey(id);
                        objects[id] = dataObject;
                        if (removed.Remove(id) || existed && !added.ContainsKey(id))
                            modified[id] = dataObject;
                        else
                            added[id] = dataObject;
                        break;
                    case DeleteEmbeddedDataOperation delete:
                        Remove(objects, delete.Identifier, added, modified, removed);
                        break;
                    case ResetEmbeddedDataOperation:
                        foreach (DataObjectIdentifier identifier in objects.Keys.ToArray())
                            Remove(objects, identifier, added, modified, removed);
                        break;
                    case null:
                        throw new ArgumentException("An operation is null.", nameof(operations));
                    default:
                        throw new NotSupportedException($"Unknown operation {operation.GetType().Name}.");
                }
            }
        }

        if (added.Count + modified.Count + removed.Count > 0)
            DataObjectsModified?.Invoke(this, new DataObjectsModifiedEventArgs(document, added.Values.ToArray(), modified.Values.ToArray(), removed.ToArray()));
        return Task.CompletedTask;
    }

    public Task<IEmbeddedDataResetPointToken> CreateResetPointAsync(ICadDocument document)
    {
        CheckDocument(document);
        lock (_lock)
        {
            DataObject[] objects = _documents.TryGetValue(document, out var o) ? o.Values.ToArray() : Array.Empty<DataObject>();
            return Task.FromResult<IEmbeddedDataResetPointToken>(new ResetPoint(this, document, objects));
        }
    }

    public async Task<bool> RestoreResetPointAsync(IEmbeddedDataResetPointToken token)
    {
        if (token is not ResetPoint resetPoint || !ReferenceEquals(resetPoint.Store, this) || resetPoint.Document.IsClosed)
            return false;

        var operations = new List<CadEmbeddedDataOperation> { new ResetEmbeddedDataOperation() };
        operations.AddRange(resetPoint.Objects.Select(o => new SetEmbeddedDataOperation { DataObject = o }));
        await ExecuteOperationsAsync(resetPoint.Document, operations.ToArray()).ConfigureAwait(false);
        return true;
    }

    private static void Remove(Dictionary<DataObjectIdentifier, DataObject> objects, DataObjectIdentifier identifier,
        Dictionary<DataObjectIdentifier, DataObject> added, Dictionary<DataObjectIdentifier, DataObject> modified, HashSet<DataObjectIdentifier> removed)
    {
        if (!objects.Remove(identifier))
            return;
        modified.Remove(identifier);
        if (!added.Remove(identifier))
            removed.Add(identifier);
    }

    private static void CheckDocument(ICadDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (document.IsClosed)
            throw new DocumentClosedException(document);
        if (!document.IsAccessible)
            throw new DocumentInaccessibleException(document);
    }

    private sealed record ResetPoint(CadEmbeddedDataObjects Store, ICadDocument Document, IReadOnlyList<DataObject> Objects)
        : IEmbeddedDataResetPointToken;
}

/// <summary>The in-memory stores of the stand-in, one per kind of data.</summary>
public class CadEmbeddedData : ICadEmbeddedData
{
    public ICadEmbeddedDataObjects EltadorViews { get; } = new CadEmbeddedDataObjects(nameof(EltadorViews));
    public ICadEmbeddedDataObjects VisualSettingPresets { get; } = new CadEmbeddedDataObjects(nameof(VisualSettingPresets));
    public ICadEmbeddedDataObjects LightPresets { get; } = new CadEmbeddedDataObjects(nameof(LightPresets));
    public ICadEmbeddedDataObjects CollaborationIssues { get; } = new CadEmbeddedDataObjects(nameof(CollaborationIssues));
    public ICadEmbeddedDataObjects BuildingPerformance { get; } = new CadEmbeddedDataObjects(nameof(BuildingPerformance));
    public ICadEmbeddedDataObjects SiteContextConfiguration { get; } = new CadEmbeddedDataObjects(nameof(SiteContextConfiguration));
    public ICadEmbeddedDataObjects SiteContextData { get; } = new CadEmbeddedDataObjects(nameof(SiteContextData));
}
