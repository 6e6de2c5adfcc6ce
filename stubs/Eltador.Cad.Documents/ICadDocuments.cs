// Stand-in for the CAD host program: the open design documents.
namespace Eltador.Cad.Documents;

public interface ICadDocuments
{
    event EventHandler<ActiveDocumentChangedEventArgs> ActiveDocumentChanged;
    event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
    event EventHandler<DocumentClosedEventArgs> DocumentClosed;
    event EventHandler<DocumentAccessChangedEventArgs> DocumentAccessChanged;
    event EventHandler<DocumentRenamedEventArgs> DocumentRenamed;

    ICadDocument? ActiveDocument { get; }
    ICadDocument[] GetAllDocuments();
}

public class ActiveDocumentChangedEventArgs(ICadDocument? document, ICadDocument? previousDocument) : AsyncEventArgs
{
    /// <summary>The document that is active now (null when none is).</summary>
    public ICadDocument? Document { get; } = document;
    public ICadDocument? PreviousDocument { get; } = previousDocument;
}

public class DocumentOpenedEventArgs(ICadDocument document) : AsyncEventArgs
{
    public ICadDocument Document { get; } = document;
}

public class DocumentClosedEventArgs(ICadDocument document) : AsyncEventArgs
{
    public ICadDocument Document { get; } = document;
}

public class DocumentAccessChangedEventArgs(ICadDocument document) : AsyncEventArgs
{
    public ICadDocument Document { get; } = document;
    public bool IsAccessible => Document.IsAccessible;
}

/// <summary>Raised after a document was saved under another name.</summary>
public class DocumentRenamedEventArgs(ICadDocument document, string oldName) : AsyncEventArgs
{
    public ICadDocument Document { get; } = document;
    public string OldName { get; } = oldName;
}

/// <summary>Thrown when a document that cannot be read right now is used.</summary>
public class DocumentInaccessibleException : InvalidOperationException
{
    public DocumentInaccessibleException(ICadDocument document)
        : base($"The document '{document?.Name}' cannot be accessed right now.")
    {
        Document = document;
    }

    public ICadDocument Document { get; }
}
