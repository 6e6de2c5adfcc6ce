/*
 * Carries activated BIM elements as a read-only list; the parameterless constructor gives an empty
 * one.
 */
using System.Collections.Generic;
using System.Linq;

namespace Eltador.ViewModels.Bim;

public sealed class BimElementActivatedEventArgs : EventArgs
{
    public IReadOnlyList<BimElementItemData> BimElements { get; }

    public BimElementActivatedEventArgs()
    {
        BimElements = Array.Empty<BimElementItemData>();
    }

    public BimElementActivatedEventArgs(IEnumerable<BimElementItemData> bimElements)
    {
        // ToArray copies, so later changes to the source sequence don't reach the args.
        BimElements = bimElements.ToArray();
    }
}
