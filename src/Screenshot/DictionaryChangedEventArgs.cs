using System;
using Eltador.Cad.Views;

namespace Eltador.ViewModels.Screenshot;

/// <summary>
/// Args for a changed perspective state of a view.
/// </summary>
public class DictionaryChangedEventArgs : EventArgs
{
    /// <summary>
    /// Initializes a new instance of the <see cref="DictionaryChangedEventArgs"/> class.
    /// </summary>
    public DictionaryChangedEventArgs(ICadView view, bool isPerspective)
    {
        View = view;
        IsPerspective = isPerspective;
    }

    /// <summary>
    /// Gets the changed view.
    /// </summary>
    public ICadView View { get; }

    /// <summary>
    /// Gets a value indicating whether <see cref="View"/> is using a perspective projection.
    /// </summary>
    public bool IsPerspective { get; }
}
