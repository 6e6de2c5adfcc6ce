using Eltador.Cad.Documents;
using Eltador.Cad.Views;

namespace Eltador.ViewModels.Screenshot;

/// <summary>
/// Provides a view model to wrap a cad view.
/// </summary>
public sealed class ViewItemRenderingViewModel : ObservableObject
{
    /// <summary>
    /// Both flags raise PropertyChanged only when their value actually changes.
    /// </summary>
    private bool _isLinkedToPreset;
    private bool _isSelected;

    /// <summary>
    /// Initializes a new instance of the <see cref="ViewItemRenderingViewModel"/> class.
    /// </summary>
    public ViewItemRenderingViewModel(ICadView view, bool isFavorite, bool isLinkedToPreset, bool hasExplicitSunPosition)
    {
        View = view;
        IsFavorite = isFavorite;
        IsLinkedToPreset = isLinkedToPreset;
        HasExplicitSunPosition = hasExplicitSunPosition;
    }

    /// <summary>
    /// Gets the cad view item this viewmodel represents.
    /// </summary>
    public ICadView View { get; }

    /// <summary>
    /// Gets a value indicating whether <see cref="View"/> is one of the defined favorite views of the document
    /// <para>This is unused and might be removed in the next version.</para>
    /// </summary>
    public bool IsFavorite { get; }

    /// <summary>
    /// Gets or sets a value indicating whether <see cref="View"/> is linked to a document specific preset in visual settings.
    /// </summary>
    public bool IsLinkedToPreset
    {
        get => _isLinkedToPreset;
        set => SetProperty(ref _isLinkedToPreset, value);
    }

    /// <summary>
    /// Gets a value indicating whether <see cref="View"/>has an explicit sun position.
    /// <para>This is unused and might be removed in the next version.</para>
    /// </summary>
    public bool HasExplicitSunPosition { get; }

    /// <summary>
    /// Gets the item name of <see cref="View"/>.
    /// </summary>
    public string Name => View.Name;

    /// <summary>
    /// Gets the parent cad document of <see cref="View"/>.
    /// </summary>
    public ICadDocument Document => View.Document;

    /// <summary>
    /// <para>Gets or sets a value indicating whether this view should be rendered.</para>
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    /// <summary>
    /// Raise changed properties.
    /// </summary>
    public void OnChanged()
    {
        RaisePropertyChanged(nameof(Name));
    }
}
