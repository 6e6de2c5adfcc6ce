// Stand-in for the CAD host program: thrown when a closed document is used.
namespace Eltador.Cad.Documents;

public class DocumentClosedException : InvalidOperationException
{
    public DocumentClosedException(ICadDocument document)
        : base($"The document '{document?.Name}' is closed.")
    {
        Document = document;
    }

    public ICadDocument Document { get; }
}
