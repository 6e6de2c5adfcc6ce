using System.Collections.Generic;
using System.Linq;
using Eltador.Cad.Documents;

namespace Eltador.ViewModels.Screenshot;

/// <summary>
/// Groups the <see cref="ViewItemRenderingViewModel"/> by document.
/// </summary>
public sealed class DocumentViewsViewModel : ObservableObject
{
    /// <summary>
    /// Initializes a new instance of the <see cref="DocumentViewsViewModel"/> class.
    /// </summary>
    public DocumentViewsViewModel(IReadOnlyCollection<ViewItemRenderingViewModel> views)
    {
        Views = views;
    }

    /// <summary>
    /// Gets the cad document of this item.
    /// </summary>
    public ICadDocument Document => Views.First().Document;

    /// <summary>
    /// Gets the name of the document.
    /// </summary>
    public string Name => Document.Name;

    /// <summary>
    /// Gets all <see cref="ViewItemRenderingViewModel"/> from this document.
    /// </summary>
    public IReadOnlyCollection<ViewItemRenderingViewModel> Views { get; }

    /// <summary>
    /// <inheritdoc cref="ViewItemRenderingViewModel.IsSelected"/>
    /// <para>Not <c>true</c> or <c>false</c> if there are views with different selection state in this group.</para>
    /// </summary>
    public bool? IsSelected
    {
        // Returns the shared state when all views agree, and null when they are mixed.
        get => Views.DistinctBy(v => v.IsSelected).Count() == 1 ? Views.First().IsSelected : null;
        set
        {
            // Assigning null changes no view but still raises the notification, so the UI re-reads
            // the computed tri-state.
            if(value.HasValue)
            {
                Views.ForEach(v => v.IsSelected = value.Value);
            }

            RaisePropertyChanged();
        }
    }

    /// <summary>
    /// Raise changed properties.
    /// </summary>
    public void OnChanged()
    {
        RaisePropertyChanged(nameof(Name));
        RaisePropertyChanged(nameof(IsSelected));
    }
}
