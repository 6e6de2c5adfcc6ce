using System.Collections.Generic;
using Eltador.Cad.Documents;
using Eltador.Collections;

namespace Eltador.ViewModels.ViewManagement
{
    /// <summary>
    /// The views of one document as shown in the view lists; the items can be filtered in place
    /// and the group can be expanded or collapsed.
    /// </summary>
    public class DocumentViewsGroup : ObservableObject
    {
        private bool _isExpanded;

        public DocumentViewsGroup(ICadDocument document, IEnumerable<ViewItemViewModel> items, bool isExpanded)
        {
            Document = document;
            Items = new FilteredObservableCollectionView<ViewItemViewModel>(items);
            _isExpanded = isExpanded;
        }

        public ICadDocument Document { get; }

        public string ProjectName => Document.Name ?? Localization.Miscellaneous.Untitled_Name;

        public FilteredObservableCollectionView<ViewItemViewModel> Items { get; }

        public bool IsExpanded
        {
            get => _isExpanded;
            set => SetProperty(ref _isExpanded, value);
        }
    }
}
