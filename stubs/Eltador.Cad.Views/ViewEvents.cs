// Stand-in for the CAD host program: the events raised for CAD views.
using Eltador.Cad.Documents;

namespace Eltador.Cad.Views;

public class ViewAddedEventArgs(ICadView view) : AsyncEventArgs
{
    public ICadView View { get; } = view;
}

public class ViewRemovedEventArgs(ICadView view) : AsyncEventArgs
{
    public ICadView View { get; } = view;
}

/// <summary>Raised after a view was renamed or its content changed.</summary>
public class ViewChangedEventArgs(ICadView view, string oldName) : AsyncEventArgs
{
    public ICadView View { get; } = view;
    public string OldName { get; } = oldName;
}
