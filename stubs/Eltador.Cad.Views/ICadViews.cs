// Stand-in for the CAD host program: the views of the open documents.
using Eltador.Cad.Documents;
using Eltador.Cad.RenderingSync;

namespace Eltador.Cad.Views;

public interface ICadViews
{
    event EventHandler<ViewAddedEventArgs> ViewAdded;
    event EventHandler<ViewChangedEventArgs> ViewChanged;
    event EventHandler<ViewRemovedEventArgs> ViewRemoved;

    Task<ICadView[]> GetAllViewsAsync(ICadDocument? document);
    /// <summary>Creates a view from a captured viewport (its document, camera and sun).</summary>
    Task<ICadView> CreateViewAsync(ViewportSnapshot snapshot, string name);
    Task<bool> CanCreateViewAsync(ICadDocument document, ProjectionState projectionState);
    Task<ViewNameValidationResult> ValidateViewNameAsync(string name);
    Task RemoveViewAsync(ICadView view);
}
