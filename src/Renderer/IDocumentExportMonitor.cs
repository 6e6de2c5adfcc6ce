using System;
using System.Threading.Tasks;
using Eltador.Cad.Documents;

namespace Eltador.ViewModels.Renderer;

/// <summary>
/// Watches export tasks and raises DocumentExportError when one fails.
/// </summary>
public interface IDocumentExportMonitor
{
    /// <summary>
    /// Event raised when an exception occurs during document export
    /// </summary>
    event EventHandler<DocumentExportErrorEventArgs>? DocumentExportError;

    /// <summary>
    /// Registers the task that performs document export and monitors it for errors
    /// </summary>
    /// <param name="document">The document being exported</param>
    /// <param name="exportTask">The task performing the export</param>
    void RegisterDocumentExport(ICadDocument document, Task exportTask);
}
