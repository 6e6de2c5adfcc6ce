/*
 * Chooses the document material editing works on: the viewport context's document when it is open
 * and accessible, otherwise the active document. The choice is recomputed on any viewport context
 * property change, on an active document change, and when the current document closes.
 */
#nullable enable

using System.ComponentModel;
using Eltador.Cad.Documents;
using Eltador.ViewModels.ViewManagement;

namespace Eltador.ViewModels.Materials;

public class MaterialEditorDocumentProvider : ObservableObject
{
    private readonly ICadDocuments _documents;
    private readonly ViewportContextProvider _viewportContextProvider;

    private ICadDocument? _document;
    public ICadDocument? Document
    {
        get => _document;
        private set => SetProperty(ref _document, value);
    }

    public MaterialEditorDocumentProvider(ViewportContextProvider viewportContextProvider, ICadDocuments documents)
    {
        _viewportContextProvider = viewportContextProvider;
        _viewportContextProvider.PropertyChanged += OnViewportContextChanged;
        _documents = documents;
        _documents.ActiveDocumentChanged += OnActiveDocumentChanged;
        _documents.DocumentClosed += DocumentsOnDocumentClosed;
        // Sets Document before any event arrives.
        UpdateDocument();
    }

    private void OnViewportContextChanged(object? sender, PropertyChangedEventArgs e)
    {
        UpdateDocument();
    }

    private void OnActiveDocumentChanged(object? sender, ActiveDocumentChangedEventArgs e)
    {
        UpdateDocument();
    }

    private void DocumentsOnDocumentClosed(object? sender, DocumentClosedEventArgs e)
    {
        // Closing any other document leaves the choice unchanged.
        if (ReferenceEquals(e.Document, Document)) UpdateDocument();
    }

    private void UpdateDocument()
    {
        ICadDocument? viewportDocument = _viewportContextProvider.Context?.Document;
        // Example: a closed viewport document falls back to the active document, which may be
        // null.
        Document = viewportDocument is { IsClosed: false, IsAccessible: true } ? viewportDocument : _documents.ActiveDocument;
    }
}
