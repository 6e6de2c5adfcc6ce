using System.Collections.Generic;
using System.Linq;

using Eltador.Cad.Bim;

namespace Eltador.ViewModels.Bim;

/// <summary>
/// Provides all information for displaying the detail information of a Bim element.
/// </summary>
public sealed class BimElementDetailViewModel : ObservableObject
{
    private IList<IBimDetail> _itemSource;

    /// <summary>
    /// The event that is called when the detail page should be closed.
    /// </summary>
    public event EventHandler ExitElementDetailRequested;

    /// <summary>
    /// Initializes a new instance of <see cref="BimElementDetailViewModel" /> class.
    /// </summary>
    /// <param name="bimInfos">The bim infos to display in the detail list.</param>
    /// <param name="name">The name of the view model.</param>
    public BimElementDetailViewModel(BimInfo[] bimInfos, string name)
    {
        Name = name;
        // Built once at construction; the list does not follow later changes to the bim infos.
        ItemSource = InitializeBimDetailList(bimInfos);
    }

    /// <summary>
    /// Gets called when the detail page should be exited.
    /// </summary>
    public void ExitElementDetail()
    {
        ExitElementDetailRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Initializes a new BimDetail list.
    /// </summary>
    /// <param name="bimInfos">The BimInfo used to initialize the list</param>
    /// <returns>A list of all grouped properties and all properties without a group.</returns>
    private static IList<IBimDetail> InitializeBimDetailList(BimInfo[] bimInfos)
    {
        List<IBimDetail> list = new List<IBimDetail>();
        // Ungrouped properties (null or empty GroupName) come first, sorted by name, so they
        // appear above every group.
        IEnumerable<BimProperty> topList = bimInfos
            .Where(x => string.IsNullOrEmpty(x.GroupName))
            .OrderBy(x => x.Name)
            .Select(x => new BimProperty(x.Name, x.Value, x.Unit));
        list.AddRange(topList);

        // Sorting by group and then name before GroupBy keeps groups in name order and properties
        // within each group in name order, because GroupBy keeps the order in which keys and
        // elements first appear.
        IEnumerable<BimGroup> bottomList = bimInfos
            .Where(x => !string.IsNullOrEmpty(x.GroupName))
            .OrderBy(x => x.GroupName)
            .ThenBy(x => x.Name)
            .GroupBy(x => x.GroupName,
                x => new BimProperty(x.Name, x.Value, x.Unit),
                (key, g) => new BimGroup(key, g.ToList()));
        list.AddRange(bottomList);

        return list;
    }

    /// <summary>
    /// Gets the name of the selected element.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Gets a list of <see cref="BimGroup"/> and <see cref="BimProperty"/> that should be used for the itemsource.
    /// </summary>
    public IList<IBimDetail> ItemSource
    {
        get => _itemSource;
        private set => SetProperty(ref _itemSource, value);
    }
}
