// Stand-in for the CAD host program: starting the live link and the session that runs while it is up.
using Eltador.Cad.Assets;
using Eltador.Cad.Bim;
using Eltador.Cad.Documents;
using Eltador.Cad.Materials;
using Eltador.Cad.Views;

namespace Eltador.Cad.RenderingSync;

public interface ICadRenderingSync
{
    /// <summary>Exports the active document to the viewport and keeps it in sync until the session is disposed.</summary>
    Task<ICadRenderingSession> ExportAndStartLiveSyncAsync(ILiveViewport viewport, CancellationToken cancellationToken = default);

    /// <summary>Remembers a view to show first when the next session starts.</summary>
    Task PreselectViewForNextStartAsync(ICadView view);

    /// <summary>Whether the host's graphics overrides (e.g. Revit filters) are applied to the export.</summary>
    Task SetGraphicsOverrideStateAsync(bool isActive);
}

/// <summary>A running live link between the host and the renderer.</summary>
public interface ICadRenderingSession : IDisposable
{
    bool IsDisposed { get; }

    /// <summary>Makes the document the one shown in the viewport.</summary>
    Task ExportDocumentAsync(ICadDocument document);

    /// <summary>Shows the view: its document, camera and sun.</summary>
    Task<SetCameraResult> ExportViewAsync(ICadView view);

    /// <summary>Runs asset operations in the shown document, in order; one result per operation.</summary>
    Task<IReadOnlyList<AssetOperationResult>> ExecuteAssetOperationsAsync(IProgress<int> progress, params ICadAssetOperation[] operations);

    /// <summary>The BIM elements of the shown document.</summary>
    Task<IBimElement[]> GetAllBimElementsAsync();

    /// <summary>Replaces the definition of a material of the shown document.</summary>
    Task OverwriteMaterialAsync(ICadMaterial target, Material material);
}
