// Stand-in for the CAD host program's integration layer: typed payloads over a document's data-object store.
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Eltador.Cad.EmbeddedData;
using Microsoft.Extensions.Logging;

namespace Eltador.Cad.Documents;

/// <summary>
/// Reads and writes payloads of type <typeparamref name="T"/> in one document through a store
/// (<see cref="ICadEmbeddedDataObjects"/>), serialized with <see cref="IEmbeddedDataSerializer{T}"/>.
/// Payloads live under an id and a scope; the unscoped ones are listed in <see cref="AllMetadata"/>.
/// Changes made by anyone to the document's store raise <see cref="DataChanged"/>.
/// </summary>
public abstract class EmbeddedDataProviderBase<T> : IEmbeddedDataProvider<T>, IStoredDataObjectsNotification, INotifyPropertyChanged
{
    private readonly IEmbeddedDataSerializer<T> _serializer;
    private readonly object _cacheLock = new();
    private readonly Dictionary<DataObjectIdentifier, EmbeddedData<T>> _cache = new();

    protected EmbeddedDataProviderBase(ICadDocument document, IEmbeddedDataSerializer<T> serializer, ILogger logger, ICadEmbeddedDataObjects strategy)
    {
        Document = document ?? throw new ArgumentNullException(nameof(document));
        _serializer = serializer ?? throw new ArgumentNullException(nameof(serializer));
        Logger = logger;
        Strategy = strategy ?? throw new ArgumentNullException(nameof(strategy));
        Strategy.DataObjectsModified += OnStoreModified;
    }

    public event EventHandler<StoredDataObjectsModificationsEventArgs>? DataChanged;
    public event PropertyChangedEventHandler? PropertyChanged;

    public ICadDocument Document { get; }
    protected ICadEmbeddedDataObjects Strategy { get; }
    protected ILogger Logger { get; }
    protected IEmbeddedDataSerializer<T> Serializer => _serializer;

    public virtual IReadOnlyCollection<EmbeddedMetadata> AllMetadata
    {
        get
        {
            if (!Document.IsValid())
                return Array.Empty<EmbeddedMetadata>();

            var result = new List<EmbeddedMetadata>();
            foreach (DataObject dataObject in Strategy.GetAllStoredData(Document))
            {
                if (dataObject.Identifier.Scope.Length != 0)
                    continue;
                if (TryRead(dataObject, out EmbeddedData<T>? data))
                    result.Add(new EmbeddedMetadata(dataObject.Identifier.Id, data.Name));
            }
            return result;
        }
    }

    public bool ContainsId(Guid id) => AllMetadata.Any(m => m.Id == id);

    public bool ContainsName(string name) => AllMetadata.Any(m => m.Name == name);

    public bool TryGetPayload(Guid id, out EmbeddedData<T> data) => TryGetPayload(id, out data, string.Empty);

    public bool TryGetPayload(Guid id, out EmbeddedData<T> data, string scope)
    {
        data = null!;
        if (!Document.IsValid())
            return false;
        DataObject? dataObject = Strategy.GetStoredData(Document, new DataObjectIdentifier(id, scope ?? string.Empty));
        if (dataObject == null || !TryRead(dataObject, out EmbeddedData<T>? read))
            return false;
        data = read;
        return true;
    }

    public Task SetAsync(Guid id, EmbeddedData<T> data) => SetAsync(id, data, string.Empty);

    public Task SetAsync(Guid id, EmbeddedData<T> data, string scope)
    {
        ArgumentNullException.ThrowIfNull(data);
        var identifier = new DataObjectIdentifier(id, scope ?? string.Empty);
        string serialized = _serializer.Serialize(data);
        lock (_cacheLock)
            _cache.Remove(identifier);
        return Strategy.ExecuteOperationsAsync(Document,
            new SetEmbeddedDataOperation { DataObject = new DataObject(identifier, serialized) });
    }

    /// <summary>The payload as the text the store keeps.</summary>
    protected string Serialise(EmbeddedData<T> data) => _serializer.Serialize(data);

    /// <summary>An operation that stores the payload under the identifier (run it with <see cref="Strategy"/>).</summary>
    protected SetEmbeddedDataOperation GetSetOperation(DataObjectIdentifier identifier, EmbeddedData<T> data)
    {
        ArgumentNullException.ThrowIfNull(data);
        lock (_cacheLock)
            _cache.Remove(identifier);
        return new SetEmbeddedDataOperation { DataObject = new DataObject(identifier, _serializer.Serialize(data)) };
    }

    public virtual Task DeleteAsync(Guid id)
    {
        var identifier = new DataObjectIdentifier(id, string.Empty);
        lock (_cacheLock)
            _cache.Remove(identifier);
        return Strategy.ExecuteOperationsAsync(Document, new DeleteEmbeddedDataOperation { Identifier = identifier });
    }

    public Task RenameAsync(Guid id, string newName)
    {
        if (string.IsNullOrWhiteSpace(newName))
            throw new ArgumentException("A name is required.", nameof(newName));
        if (!TryGetPayload(id, out EmbeddedData<T> data))
            throw new KeyNotFoundException($"No stored data with id {id}.");
        return SetAsync(id, new EmbeddedData<T>(newName, data.Payload));
    }

    /// <summary>Saves the current state of the document's store.</summary>
    public Task<IEmbeddedDataResetPointToken> CreateResetPointAsync() => Strategy.CreateResetPointAsync(Document);

    /// <summary>Goes back to a saved state; false without a token or when it can't be restored.</summary>
    public Task<bool> RestoreDataFromResetPointAsync(IEmbeddedDataResetPointToken? token) =>
        token == null ? Task.FromResult(false) : Strategy.RestoreResetPointAsync(token);

    /// <summary>Called after the document's store changed; raises <see cref="DataChanged"/>.</summary>
    protected virtual void OnDataChanged(StoredDataObjectsModifications updates)
    {
        DataChanged?.Invoke(this, new StoredDataObjectsModificationsEventArgs(updates));
        RaisePropertyChanged(nameof(AllMetadata));
    }

    protected void RaisePropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    private void OnStoreModified(object? sender, DataObjectsModifiedEventArgs e)
    {
        if (!ReferenceEquals(e.Document, Document))
            return;
        lock (_cacheLock)
        {
            foreach (DataObject o in e.Added.Concat(e.Modified))
                _cache.Remove(o.Identifier);
            foreach (DataObjectIdentifier identifier in e.Removed)
                _cache.Remove(identifier);
        }
        OnDataChanged(e.ToModifications());
    }

    private bool TryRead(DataObject dataObject, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out EmbeddedData<T>? data)
    {
        lock (_cacheLock)
        {
            if (_cache.TryGetValue(dataObject.Identifier, out data))
                return true;
        }
        try
        {
            data = _serializer.Deserialize(dataObject.Data);
        }
        catch (Exception e)
        {
            Logger?.LogWarning(e, "Stored data {Id} of document '{Document}' could not be read.", dataObject.Identifier.Id, Document.Name);
            data = null;
            return false;
        }
        lock (_cacheLock)
            _cache[dataObject.Identifier] = data;
        return true;
    }
}

/// <summary>
/// Makes one provider per open document and hands the same one back while the document is open.
/// </summary>
public abstract class EmbeddedDataProviderFactoryBase<T>
{
    private readonly object _lock = new();
    private readonly Dictionary<ICadDocument, EmbeddedDataProviderBase<T>> _providers = new(ReferenceEqualityComparer.Instance);

    protected EmbeddedDataProviderFactoryBase(ICadEmbeddedDataObjects embeddedDataObjects, ILogger logger)
    {
        EmbeddedDataObjects = embeddedDataObjects ?? throw new ArgumentNullException(nameof(embeddedDataObjects));
        Logger = logger;
    }

    protected ICadEmbeddedDataObjects EmbeddedDataObjects { get; }
    protected ILogger Logger { get; }

    protected EmbeddedDataProviderBase<T> GetOrCreateProvider(ICadDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        lock (_lock)
        {
            foreach (ICadDocument closed in _providers.Keys.Where(d => d.IsClosed).ToArray())
                _providers.Remove(closed);
            if (!_providers.TryGetValue(document, out EmbeddedDataProviderBase<T>? provider))
                _providers[document] = provider = CreateProvider(document);
            return provider;
        }
    }

    protected abstract EmbeddedDataProviderBase<T> CreateProvider(ICadDocument document);
}
