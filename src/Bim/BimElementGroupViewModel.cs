namespace Eltador.ViewModels.Bim;

/// <summary>
/// For group names in the hierarchical bim data provider.
/// </summary>
public sealed class BimElementGroupViewModel : HierarchicalBimItemViewModel
{
    /// <summary>
    /// The constructor.
    /// </summary>
    /// <param name="name">The Bim group name.</param>
    /// <param name="items">The Bim items in the group name.</param>
    public BimElementGroupViewModel(string name, IList<HierarchicalBimItemViewModel> items) : base(name, items)
    {
    }
}
