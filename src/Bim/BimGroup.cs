/*
 * Pairs a header with the list of BIM properties grouped under it, as an IBimDetail.
 */
using System.Collections.Generic;

namespace Eltador.ViewModels.Bim;

public sealed class BimGroup: IBimDetail
{
    public IList<BimProperty> Items { get; }
    public string Header { get; }
    public BimGroup(string header, IList<BimProperty> items)
    {
        Header = header;
        Items = items;
    }
}
