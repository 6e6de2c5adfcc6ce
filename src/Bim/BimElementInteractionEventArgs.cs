using System.Collections.Generic;
using System.Linq;

namespace Eltador.ViewModels.Bim;

/// <summary>
/// Event arguments for when a row in the element tab is selected.
/// </summary>
public sealed class BimElementInteractionEventArgs : System.EventArgs
{
    /// <summary>
    /// Creates a new set of event args.
    /// </summary>
    /// <param name="bimElements">The selected <see cref="BimElementItemData"/>s.</param>
    public BimElementInteractionEventArgs(IEnumerable<BimElementItemData> bimElements)
    {
        // Copied into an array so later changes to the source sequence do not alter the event
        // data.
        TerminalBimElements = bimElements.ToArray();
    }

    /// <summary>
    /// The set of Bim elements that have been interacted with in the element tab.
    /// </summary>
    public IReadOnlyList<BimElementItemData> TerminalBimElements { get; }
}
