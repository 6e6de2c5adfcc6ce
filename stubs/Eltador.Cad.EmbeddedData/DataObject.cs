// Stand-in for the CAD host program: the raw data objects a document stores for the library.
namespace Eltador.Cad.EmbeddedData;

/// <summary>Identifies a stored object inside one store of one document: an id and an optional scope (e.g. a user).</summary>
public readonly record struct DataObjectIdentifier(Guid Id, string Scope)
{
    public DataObjectIdentifier(Guid id) : this(id, string.Empty)
    {
    }

    public string Scope { get; init; } = Scope ?? string.Empty;
}

/// <summary>One stored object: its identifier and its serialized text.</summary>
public sealed class DataObject
{
    public DataObject(DataObjectIdentifier identifier, string data)
    {
        Identifier = identifier;
        Data = data ?? throw new ArgumentNullException(nameof(data));
    }

    public DataObjectIdentifier Identifier { get; }
    public string Data { get; }
}

/// <summary>A change to a document's store, applied by <see cref="ICadEmbeddedDataObjects.ExecuteOperationsAsync"/>.</summary>
public abstract record CadEmbeddedDataOperation;

/// <summary>Adds the object, or replaces the one with the same identifier.</summary>
public record SetEmbeddedDataOperation : CadEmbeddedDataOperation
{
    public DataObject DataObject { get; init; } = null!;
}

/// <summary>Removes the object with the identifier (nothing happens if there is none).</summary>
public record DeleteEmbeddedDataOperation : CadEmbeddedDataOperation
{
    public DataObjectIdentifier Identifier { get; init; }
}

/// <summary>Removes every object of the store.</summary>
public record ResetEmbeddedDataOperation : CadEmbeddedDataOperation;

/// <summary>What changed in a store of one document, by object id.</summary>
public sealed class StoredDataObjectsModifications
{
    public StoredDataObjectsModifications(IEnumerable<Guid> added, IEnumerable<Guid> modified, IEnumerable<Guid> removed)
    {
        Added = added.ToArray();
        Modified = modified.ToArray();
        Removed = removed.ToArray();
    }

    public IReadOnlyCollection<Guid> Added { get; }
    public IReadOnlyCollection<Guid> Modified { get; }
    public IReadOnlyCollection<Guid> Removed { get; }

    public bool IsEmpty => Added.Count == 0 && Modified.Count == 0 && Removed.Count == 0;
}

/// <summary>Raised by a store after operations changed the objects of a document.</summary>
public class DataObjectsModifiedEventArgs : EventArgs
{
    public DataObjectsModifiedEventArgs(Documents.ICadDocument document, IReadOnlyCollection<DataObject> added,
        IReadOnlyCollection<DataObject> modified, IReadOnlyCollection<DataObjectIdentifier> removed)
    {
        Document = document;
        Added = added;
        Modified = modified;
        Removed = removed;
    }

    public Documents.ICadDocument Document { get; }
    public IReadOnlyCollection<DataObject> Added { get; }
    public IReadOnlyCollection<DataObject> Modified { get; }
    public IReadOnlyCollection<DataObjectIdentifier> Removed { get; }

    public StoredDataObjectsModifications ToModifications() =>
        new(Added.Select(o => o.Identifier.Id), Modified.Select(o => o.Identifier.Id), Removed.Select(i => i.Id));
}

/// <summary>A saved state of a document's store, to go back to with <see cref="ICadEmbeddedDataObjects.RestoreResetPointAsync"/>.</summary>
public interface IEmbeddedDataResetPointToken
{
    Documents.ICadDocument Document { get; }
}
