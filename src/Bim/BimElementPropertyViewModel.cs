using System.Collections.Generic;
using System.Linq;

using Eltador.Cad.Bim;

namespace Eltador.ViewModels.Bim;

/// <summary>
/// View model of all properties.
/// </summary>
public sealed class BimElementPropertyViewModel
{
    /// <summary>
    /// The group name of the displayed properties.
    /// </summary>
    public string GroupName { get; }

    /// <summary>
    /// Collection of the BimInfo to be displayed.
    /// </summary>
    public IReadOnlyCollection<BimElementPropertyInfoUnit> InfoUnits { get; }

    /// <summary>
    /// Initializes a new instance of <see cref="BimElementPropertyViewModel" /> class.
    /// </summary>
    /// <param name="bimInfos">The bim infos</param>
    public BimElementPropertyViewModel(BimInfo[] bimInfos)
    {
        // The first info decides the group name, so the array must not be empty, and all infos are
        // expected to share that group.
        GroupName = bimInfos[0].GroupName;

        // The value's string form is shown; the null-forgiving operator assumes ToString never
        // returns null.
        InfoUnits = bimInfos.Select(x => new BimElementPropertyInfoUnit(x.Name, x.Value.ToString()!)).ToList();
    }
}
