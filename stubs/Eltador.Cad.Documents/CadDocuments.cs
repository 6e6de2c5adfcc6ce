// Stand-in for the CAD host program: open documents kept in memory.
using Eltador.Cad.Views;

namespace Eltador.Cad.Documents;

/// <summary>A design document of the stand-in. Its views live in memory with it.</summary>
public class CadDocument : ICadDocument
{
    private readonly object _lock = new();
    private readonly List<ICadView> _views = new();

    public CadDocument(string filepath, bool supportsEmbeddedData = true)
    {
        if (string.IsNullOrWhiteSpace(filepath))
            throw new ArgumentException("A document needs a file path.", nameof(filepath));
        Filepath = filepath;
        Name = Path.GetFileNameWithoutExtension(filepath);
        SupportsEmbeddedData = supportsEmbeddedData;
    }

    public string Name { get; private set; }
    public string Filepath { get; private set; }
    public bool IsClosed { get; internal set; }
    public bool IsAccessible { get; internal set; } = true;
    public bool SupportsEmbeddedData { get; }

    /// <summary>The document's views in creation order.</summary>
    public IReadOnlyList<ICadView> Views
    {
        get { lock (_lock) return _views.ToArray(); }
    }

    public Task<ICadView[]> GetViewsAsync()
    {
        if (IsClosed)
            throw new DocumentClosedException(this);
        lock (_lock)
            return Task.FromResult(_views.ToArray());
    }

    internal void Rename(string filepath)
    {
        Filepath = filepath;
        Name = Path.GetFileNameWithoutExtension(filepath);
    }

    internal void AddView(ICadView view)
    {
        lock (_lock)
            _views.Add(view);
    }

    internal bool RemoveView(ICadView view)
    {
        lock (_lock)
            return _views.Remove(view);
    }

    public override string ToString() => Name;
}

/// <summary>
/// The open documents of the stand-in. Opening, activating, closing and access changes raise the
/// events and wait for the work the handlers hand back.
/// </summary>
public class CadDocuments : ICadDocuments
{
    private readonly object _lock = new();
    private readonly List<CadDocument> _documents = new();
    private CadDocument? _activeDocument;

    public event EventHandler<ActiveDocumentChangedEventArgs>? ActiveDocumentChanged;
    public event EventHandler<DocumentOpenedEventArgs>? DocumentOpened;
    public event EventHandler<DocumentClosedEventArgs>? DocumentClosed;
    public event EventHandler<DocumentAccessChangedEventArgs>? DocumentAccessChanged;
    public event EventHandler<DocumentRenamedEventArgs>? DocumentRenamed;

    public ICadDocument? ActiveDocument
    {
        get { lock (_lock) return _activeDocument; }
    }

    public ICadDocument[] GetAllDocuments()
    {
        lock (_lock)
            return _documents.ToArray<ICadDocument>();
    }

    /// <summary>Opens a new, empty document; the first one opened becomes active.</summary>
    public async Task<CadDocument> OpenAsync(string filepath, bool supportsEmbeddedData = true)
    {
        var document = new CadDocument(filepath, supportsEmbeddedData);
        bool becameActive;
        lock (_lock)
        {
            if (_documents.Any(d => string.Equals(d.Filepath, filepath, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException($"The document '{filepath}' is already open.");
            _documents.Add(document);
            becameActive = _activeDocument == null;
        }

        var opened = new DocumentOpenedEventArgs(document);
        DocumentOpened?.Invoke(this, opened);
        await opened.WhenAll().ConfigureAwait(false);

        if (becameActive)
            await ActivateAsync(document).ConfigureAwait(false);
        return document;
    }

    public async Task ActivateAsync(ICadDocument document)
    {
        CadDocument cadDocument = Find(document);
        ICadDocument? previous;
        lock (_lock)
        {
            if (cadDocument.IsClosed)
                throw new DocumentClosedException(cadDocument);
            previous = _activeDocument;
            if (ReferenceEquals(previous, cadDocument))
                return;
            _activeDocument = cadDocument;
        }

        var changed = new ActiveDocumentChangedEventArgs(cadDocument, previous);
        ActiveDocumentChanged?.Invoke(this, changed);
        await changed.WhenAll().ConfigureAwait(false);
    }

    /// <summary>Closes a document; another open one becomes active if it was the active one.</summary>
    public async Task CloseAsync(ICadDocument document)
    {
        CadDocument cadDocument = Find(document);
        CadDocument? newActive = null;
        bool wasActive;
        lock (_lock)
        {
            if (cadDocument.IsClosed)
                return;
            cadDocument.IsClosed = true;
            _documents.Remove(cadDocument);
            wasActive = ReferenceEquals(_activeDocument, cadDocument);
            if (wasActive)
            {
                _activeDocument = null;
                newActive = _documents.FirstOrDefault();
            }
        }

        var closed = new DocumentClosedEventArgs(cadDocument);
        DocumentClosed?.Invoke(this, closed);
        await closed.WhenAll().ConfigureAwait(false);

        if (newActive != null)
        {
            await ActivateAsync(newActive).ConfigureAwait(false);
        }
        else if (wasActive)
        {
            var changed = new ActiveDocumentChangedEventArgs(null, cadDocument);
            ActiveDocumentChanged?.Invoke(this, changed);
            await changed.WhenAll().ConfigureAwait(false);
        }
    }

    /// <summary>Makes a document readable or not (as a host does while it loads or locks a file).</summary>
    public async Task SetAccessibleAsync(ICadDocument document, bool isAccessible)
    {
        CadDocument cadDocument = Find(document);
        if (cadDocument.IsAccessible == isAccessible)
            return;
        cadDocument.IsAccessible = isAccessible;

        var changed = new DocumentAccessChangedEventArgs(cadDocument);
        DocumentAccessChanged?.Invoke(this, changed);
        await changed.WhenAll().ConfigureAwait(false);
    }

    /// <summary>Saves a document under another file path (as "Save as" does).</summary>
    public async Task RenameAsync(ICadDocument document, string newFilepath)
    {
        CadDocument cadDocument = Find(document);
        if (string.IsNullOrWhiteSpace(newFilepath))
            throw new ArgumentException("A document needs a file path.", nameof(newFilepath));
        string oldName;
        lock (_lock)
        {
            if (cadDocument.IsClosed)
                throw new DocumentClosedException(cadDocument);
            if (_documents.Any(d => !ReferenceEquals(d, cadDocument) && string.Equals(d.Filepath, newFilepath, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException($"The document '{newFilepath}' is already open.");
            oldName = cadDocument.Name;
            cadDocument.Rename(newFilepath);
        }

        var renamed = new DocumentRenamedEventArgs(cadDocument, oldName);
        DocumentRenamed?.Invoke(this, renamed);
        await renamed.WhenAll().ConfigureAwait(false);
    }

    private CadDocument Find(ICadDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        return document as CadDocument
               ?? throw new ArgumentException("The document does not belong to this CAD program.", nameof(document));
    }
}
