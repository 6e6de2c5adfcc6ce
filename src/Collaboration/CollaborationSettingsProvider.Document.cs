using Eltador.Cad.Documents;
using Eltador.EltadorSettings;

namespace Eltador.ViewModels.Collaboration
{
    public partial class CollaborationSettingsProvider
    {
        /// <summary>
        /// Sets one document-level setting and stores the document's collaboration settings block
        /// in its embedded settings. A failed write is logged.
        /// </summary>
        private void SaveDocumentSetting<T>(T setting)
        {
            _documentSettings.Set(setting);
            if (_currentDocument == null)
                return;

            var embeddedSettingsProvider = _embeddedSettingsProviderFactory.CreateForDocument(_currentDocument);
            embeddedSettingsProvider
                .SetAsync(EmbeddedSettingsGuid, new EmbeddedData<SettingsData>(nameof(CollaborationSettingsProvider), _documentSettings))
                .ContinueWith(t => _logger.LogException(t.Exception!), TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
