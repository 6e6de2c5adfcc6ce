// Stand-in for the renderer's host program: access to the CAD document a long operation works on (IDocumentAccess): it waits while the CAD program has the document locked.
using Eltador.Cad.Documents;
using Eltador.ViewModels.SiteContext;

namespace Eltador.Host;

/// <summary>
/// Gives the document and waits until the CAD program lets it be accessed, by watching
/// <see cref="ICadDocuments.DocumentAccessChanged"/>. A closed document fails the wait.
/// </summary>
public sealed class HostDocumentAccess : IDocumentAccess
{
    private readonly ICadDocuments _documents;

    public HostDocumentAccess(ICadDocument document, ICadDocuments documents)
    {
        Document = document ?? throw new ArgumentNullException(nameof(document));
        _documents = documents ?? throw new ArgumentNullException(nameof(documents));
    }

    public ICadDocument Document { get; }

    public async Task WaitForAccessibilityAsync(CancellationToken cancellationToken)
    {
        var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        void Check()
        {
            if (Document.IsClosed)
            {
                // A closed document never becomes accessible again: end the wait instead of waiting forever.
                ready.TrySetException(new InvalidOperationException($"The document '{Document.Name}' is closed."));
            }
            else if (Document.IsAccessible)
            {
                ready.TrySetResult();
            }
        }

        void OnAccessChanged(object? sender, DocumentAccessChangedEventArgs e) => Check();
        void OnClosed(object? sender, DocumentClosedEventArgs e) => Check();

        _documents.DocumentAccessChanged += OnAccessChanged;
        _documents.DocumentClosed += OnClosed;
        try
        {
            Check();
            await ready.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _documents.DocumentAccessChanged -= OnAccessChanged;
            _documents.DocumentClosed -= OnClosed;
        }
    }
}
