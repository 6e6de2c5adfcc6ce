using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Eltador.Cad.Documents;
using Eltador.Cad.Views;

namespace Eltador.ViewModels.ViewManagement
{
    /// <summary>
    /// Lists the views of every open document and tells when that list may have changed (a view
    /// was added, renamed or removed, or a document was opened or closed).
    /// </summary>
    public class CadViewsProvider
    {
        private readonly ICadDocuments _documents;
        private readonly ICadViews _views;

        public event EventHandler ViewsChanged;

        public CadViewsProvider(ICadDocuments documents, ICadViews views)
        {
            _documents = documents;
            _views = views;

            _views.ViewAdded += (_, _) => RaiseViewsChanged();
            _views.ViewChanged += (_, _) => RaiseViewsChanged();
            _views.ViewRemoved += (_, _) => RaiseViewsChanged();
            _documents.DocumentOpened += (_, _) => RaiseViewsChanged();
            _documents.DocumentClosed += (_, _) => RaiseViewsChanged();
        }

        /// <summary>
        /// All views of all open documents that can be read; closed or inaccessible documents
        /// are skipped.
        /// </summary>
        public async Task<IEnumerable<ICadView>> GetViewsAsync()
        {
            var result = new List<ICadView>();
            foreach (ICadDocument document in _documents.GetAllDocuments().Where(d => d.IsValid()))
            {
                result.AddRange(await _views.GetAllViewsAsync(document));
            }

            return result;
        }

        private void RaiseViewsChanged() => ViewsChanged?.Invoke(this, EventArgs.Empty);
    }
}
