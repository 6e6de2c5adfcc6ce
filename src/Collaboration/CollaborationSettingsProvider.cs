using Eltador.Cad.Documents;
using Eltador.EltadorSettings;
using Eltador.EltadorSettings.Setting;
using System;
using Eltador.Renderer;

namespace Eltador.ViewModels.Collaboration
{
    /// <summary>
    /// Manages collaboration related settings. Settings are stored:
    ///   - locally: in <see cref="SettingsFile.UserSettings" />
    ///   - document-level: In the document's <see cref="IEmbeddedSettingsProvider" />
    /// Document-level settings are loaded lazy, once <see cref="DocumentIssuesSource"/> is accessed for the first time
    /// and refreshed when the document changes.
    /// </summary>
    public partial class CollaborationSettingsProvider : ObservableObject, ICollaborationSettingsProvider
    {
        /// <inheritdoc />
        public CollaborationIssuesSource DocumentIssuesSource
        {
            get
            {
                // Reloads document-level settings whenever the active document differs from the
                // one last loaded, so this getter can throw if no document is open.
                VerifyDocumentSource();
                return _documentIssuesSource;
            }
            set
            {
                if (SetProperty(ref _documentIssuesSource, value) && _fullyConstructed)
                    SaveDocumentSetting(new EltadorSettings.Setting.CollaborationIssuesSource {Value = value});
            }
        }

        /// <inheritdoc />
        public string Username
        {
            get => _username;
            set
            {
                // Before construction finishes, Refresh assigns values read from the local store;
                // the flag stops them being written straight back.
                if (SetProperty(ref _username, value) && _fullyConstructed)
                    _localSettingsStore.Set(LocalSettingsGuid, _rendererActiveDocumentObserver.Source, new CollaborationUsername {Value = value});
            }
        }

        /// <inheritdoc />
        public Eltador.ViewModels.BimTrack.BimTrackProjectId BimTrackProject
        {
            get => _bimTrackProject;
            set
            {
                if (SetProperty(ref _bimTrackProject, value) && _fullyConstructed)
                    _localSettingsStore.Set(LocalSettingsGuid, _rendererActiveDocumentObserver.Source, new BimTrackProjectId {Value = value});
            }
        }

        /// <summary>
        /// Construct collaboration settings provider from document settings provider
        /// Setting the username when a document is opened is also done in that constructor
        /// to keep as much logic as possible out of MainWindow.
        /// </summary>
        public CollaborationSettingsProvider(
            IRendererActiveDocumentObserver rendererActiveDocumentObserver,
            IEmbeddedSettingsProviderFactory documentSettingsProviderFactory,
            CollaborationLocalSettingsStore localSettingsStore,
            ILogger logger)
        {
            // Fields must be assigned before Refresh runs, since it reads all of them.
            _rendererActiveDocumentObserver = rendererActiveDocumentObserver;
            _embeddedSettingsProviderFactory = documentSettingsProviderFactory;
            _localSettingsStore = localSettingsStore;
            _logger = logger;

            // A failed initial load is logged rather than thrown, leaving defaults in place; the
            // next DocumentIssuesSource read retries through VerifyDocumentSource.
            try
            {
                if (rendererActiveDocumentObserver.Source != null)
                {
                    Refresh();
                }
            }
            catch (Exception e)
            {
                _currentDocument = null;
                _logger.LogException(e);
            }

            // Set last so that property setters invoked by the constructor's Refresh skip
            // persisting.
            _fullyConstructed = true;
        }

        // Fetches settings for newly opened documents and detects document changes.
        private void Refresh()
        {
            var document = _rendererActiveDocumentObserver.Source;
            if (document == null)
            {
                // Distinguishes a document that was loaded and then closed from never having had
                // one.
                if (_currentDocument != null)
                    throw new DocumentClosedException(_currentDocument);
                throw new InvalidOperationException("Can't create collaboration settings without a source document.");
            }

            // Recorded before loading so a later comparison in VerifyDocumentSource sees this
            // document even if loading fails below.
            _currentDocument = document;

            var embeddedSettingsProvider = _embeddedSettingsProviderFactory.CreateForDocument(document);
            // A document without embedded collaboration settings gets an empty set, so every
            // lookup falls back to defaults.
            if (!embeddedSettingsProvider.TryGetSettingsData(EmbeddedSettingsGuid, out _documentSettings))
                _documentSettings = new SettingsData();

            DocumentIssuesSource = _documentSettings.TryGetValue<EltadorSettings.Setting.CollaborationIssuesSource>(out var issuesSourceSetting)
                ? issuesSourceSetting.Value
                : new EltadorSettings.Setting.CollaborationIssuesSource().DefaultValue;
            // LocalSettingsGuid is read after _documentSettings is loaded, because it lives inside
            // those settings.
            Username = _localSettingsStore.Get<CollaborationUsername>(LocalSettingsGuid, _currentDocument).Value;
            BimTrackProject = _localSettingsStore.Get<BimTrackProjectId>(LocalSettingsGuid, _currentDocument).Value;
        }

        private void VerifyDocumentSource()
        {
            // Reference comparison: reopening the same file as a new document object still
            // triggers a reload.
            if (_currentDocument != _rendererActiveDocumentObserver.Source)
                Refresh();
        }

        // Document settings IDs.

        // Separate sub-namespace, in case we need more settings in the future
        private Guid LocalSettingsGuid
        {
            get
            {
                // The per-document key into local settings is created on first use and stored in
                // the document settings, so later reads of this document resolve to the same local
                // entry.
                if (_documentSettings.TryGetValue<CollaborationLocalSettingsGuid>(out var guid))
                    return guid.Value;

                // The fresh GUID is written back to the document, so the next session finds the
                // same local entry.
                var freshGuid = Guid.NewGuid();
                SaveDocumentSetting(new CollaborationLocalSettingsGuid {Value = freshGuid});
                return freshGuid;
            }
        }

        private readonly IRendererActiveDocumentObserver _rendererActiveDocumentObserver;
        private readonly IEmbeddedSettingsProviderFactory _embeddedSettingsProviderFactory;
        private readonly CollaborationLocalSettingsStore _localSettingsStore;
        private readonly ILogger _logger;
        private readonly bool _fullyConstructed;

        private SettingsData _documentSettings;
        private ICadDocument? _currentDocument;

        private CollaborationIssuesSource _documentIssuesSource;
        private string? _username;
        private Eltador.ViewModels.BimTrack.BimTrackProjectId _bimTrackProject;

        /// <summary>
        /// Fixed identifier of this provider's block inside a document's embedded settings;
        /// changing it orphans settings already saved in documents.
        /// </summary>
        private static readonly Guid EmbeddedSettingsGuid = new Guid("BCAF87FE-D3D2-4A42-A58F-4427E6AE762F");
    }
}
