// Stand-in for the CAD host program's integration layer: typed data stored inside a document, by id.
using Eltador.Cad.EmbeddedData;

namespace Eltador.Cad.Documents;

/// <summary>A named payload stored in a document.</summary>
public class EmbeddedData<T>
{
    public EmbeddedData(string name, T payload)
    {
        Name = name;
        Payload = payload;
    }

    public string Name { get; }
    public T Payload { get; }
}

/// <summary>Id and name of one stored payload, readable without the payload itself.</summary>
public sealed record EmbeddedMetadata(Guid Id, string Name);

/// <summary>Turns a payload into the text a document stores, and back.</summary>
public interface IEmbeddedDataSerializer<T>
{
    string Serialize(EmbeddedData<T> data);
    EmbeddedData<T> Deserialize(string serializedData);
    /// <summary>The name of a stored payload.</summary>
    string ExtractEmbeddedName(string serializedData);
}

/// <summary>Raised when the stored payloads of a provider's document changed.</summary>
public interface IStoredDataObjectsNotification
{
    event EventHandler<StoredDataObjectsModificationsEventArgs> DataChanged;
}

public class StoredDataObjectsModificationsEventArgs(StoredDataObjectsModifications modifications) : EventArgs
{
    public StoredDataObjectsModifications Modifications { get; } = modifications;
}

/// <summary>Typed access to the payloads of one kind stored in one document.</summary>
public interface IEmbeddedDataProvider<T>
{
    ICadDocument Document { get; }
    IReadOnlyCollection<EmbeddedMetadata> AllMetadata { get; }
    bool ContainsId(Guid id);
    bool ContainsName(string name);
    bool TryGetPayload(Guid id, out EmbeddedData<T> data);
    Task SetAsync(Guid id, EmbeddedData<T> data);
    Task DeleteAsync(Guid id);
    Task RenameAsync(Guid id, string newName);
}
