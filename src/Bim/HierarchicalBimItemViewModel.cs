/*
 * Base view model for a node in a tree of BIM data. A node is either a group built from a name and
 * child nodes, or a leaf built from one BIM element, and each node carries hover, selection and
 * expansion flags.
 */
using System.Collections.Generic;
using Eltador.Cad.Bim;

namespace Eltador.ViewModels.Bim;

public abstract class HierarchicalBimItemViewModel : ObservableObject
{
    private bool _isHovered;
    private bool _isSelected;
    private bool _isExpanded;

    public string Name { get; }

    public IBimElement BimElement { get; }

    public HierarchicalBimItemViewModel Parent { get; private set; }

    public IReadOnlyCollection<HierarchicalBimItemViewModel> Items { get; }

    public bool IsHovered
    {
        get => _isHovered;
        set => SetProperty(ref _isHovered, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }

    protected HierarchicalBimItemViewModel(string name, IList<HierarchicalBimItemViewModel> items)
    {
        Name = name;
        // The list is cast, so it must also implement IReadOnlyCollection, as List<T> and arrays
        // do; a null list leaves Items null.
        Items = (IReadOnlyCollection<HierarchicalBimItemViewModel>)items;

        // Parent has a private setter, so a child gets its parent only from this constructor of
        // its group.
        Items?.ForEach(i => i.Parent = this);
    }

    protected HierarchicalBimItemViewModel(IBimElement bimElement)
    {
        BimElement = bimElement;
        Name = bimElement.Name;
        Items = new List<HierarchicalBimItemViewModel>();
    }
}
