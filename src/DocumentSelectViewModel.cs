/*
 * Keeps the list of CAD documents and the active one for binding, and starts an export of a chosen
 * document through the rendering session. While the capture state reports unavailable, a selection
 * is held back instead of exported. ReloadDocuments refreshes both properties from the document
 * source. SelectDocument either stores the document as deferred, or clears the deferral, starts
 * the export, logs any fault and hands the task to the export monitor. When capture state reports
 * IsAvailable becoming true, the deferred document is exported, or dropped if it has since closed
 * or become inaccessible.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Eltador.Cad.Documents;
using Eltador.Cad.RenderingSync;
using Eltador.ViewModels.Renderer;
using Eltador.Renderer;

namespace Eltador.ViewModels
{
    public class DocumentSelectViewModel : ObservableObject
    {
        readonly ICadDocuments _documents;
        /// <summary>
        /// Invoked on each export, so the session is obtained at the moment of selection rather
        /// than at construction.
        /// </summary>
        readonly Func<ICadRenderingSession> _cadRenderingSession;
        readonly IDocumentExportMonitor _documentExportMonitor;
        readonly ILogger _logger;
        readonly IRendererActiveDocumentObserver _rendererActiveDocumentObserver;
        readonly IApiCaptureState _apiCaptureState;

        /// <summary>
        /// Holds only the latest selection made while capture was unavailable; a later one replaces
        /// an earlier one.
        /// </summary>
        ICadDocument? _deferredDocument;

        public IReadOnlyCollection<ICadDocument> Documents
        {
            get => _documentsCollection;
            set => SetProperty(ref _documentsCollection, value);
        }
        IReadOnlyCollection<ICadDocument> _documentsCollection;

        public ICadDocument? ActiveDocument
        {
            get => _activeDocument;
            set => SetProperty(ref _activeDocument, value);
        }
        ICadDocument? _activeDocument;

        public DocumentSelectViewModel(
            ICadDocuments documents,
            Func<ICadRenderingSession> cadRenderingSession,
            IDocumentExportMonitor documentExportMonitor,
            ILogger logger,
            IRendererActiveDocumentObserver rendererActiveDocumentObserver,
            IApiCaptureState apiCaptureState)
        {
            _documents = documents;
            _cadRenderingSession = cadRenderingSession;
            _documentExportMonitor = documentExportMonitor;
            _logger = logger;
            _rendererActiveDocumentObserver = rendererActiveDocumentObserver;
            _apiCaptureState = apiCaptureState;

            // Lets a selection deferred by SelectDocument be replayed once capture becomes
            // available.
            _apiCaptureState.PropertyChanged += ApiCaptureState_PropertyChanged;
        }

        public void ReloadDocuments()
        {
            Documents = _documents.GetAllDocuments();
            // The renderer observer's source wins; the CAD application's active document is used
            // only when the observer reports none.
            ActiveDocument = _rendererActiveDocumentObserver.Source ?? _documents.ActiveDocument;
        }

        public void SelectDocument(ICadDocument document)
        {
            if (!_apiCaptureState.IsAvailable)
            {
                _deferredDocument = document;
                return;
            }

            _deferredDocument = null;
            var exportTask = _cadRenderingSession().ExportDocumentAsync(document);
            // The continuation runs only on fault and just logs; the export task is still
            // registered below whatever its outcome.
            exportTask.ContinueWith(t => _logger.LogException(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
            _documentExportMonitor.RegisterDocumentExport(document, exportTask);
        }

        void ApiCaptureState_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(IApiCaptureState.IsAvailable))
                return;

            if (_deferredDocument is not null && _apiCaptureState.IsAvailable)
            {
                // A document closed or made inaccessible while waiting is dropped without an
                // export.
                if (_deferredDocument.IsClosed || !_deferredDocument.IsAccessible)
                {
                    _deferredDocument = null;
                    return;
                }

                // SelectDocument checks IsAvailable again and clears the deferral before
                // exporting.
                SelectDocument(_deferredDocument);
            }
        }
    }
}
