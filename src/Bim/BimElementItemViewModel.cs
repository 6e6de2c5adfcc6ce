using Eltador.Cad.Bim;

namespace Eltador.ViewModels.Bim;

/// <summary>
/// For a Bim item in the hierarchical bim data provider.
/// </summary>
public sealed class BimElementItemViewModel : HierarchicalBimItemViewModel
{
    /// <summary>
    /// The constructor.
    /// </summary>
    /// <param name="bimElement">The Bim element.</param>
    public BimElementItemViewModel(IBimElement bimElement)
        : base(bimElement)
    {
    }
}
