/*
 * Event data pairing a CAD document with the exception raised while exporting it.
 */
using Eltador.Cad.Documents;

namespace Eltador.ViewModels.Renderer;

public class DocumentExportErrorEventArgs : EventArgs {
    public ICadDocument Document { get; }
    public Exception Exception { get; }

    public DocumentExportErrorEventArgs(ICadDocument document, Exception exception) {
        Document = document;
        Exception = exception;
    }
}
