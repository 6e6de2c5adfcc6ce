// Stand-in for the renderer's host program: it exports a CAD view to the renderer (IViewExportManager) through the running rendering session, or preselects the view for the next start when none runs.
using Eltador.Cad.RenderingSync;
using Eltador.Cad.Views;
using Eltador.ViewModels;
using Eltador.ViewModels.ViewManagement;

namespace Eltador.Host;

/// <summary>
/// Shows a CAD view (its document, camera and sun) in the renderer. One export at a time is tracked:
/// <see cref="IsExportInProgress"/> is true while any export runs, <see cref="IsCameraUpdateInProgress"/>
/// while an export waits for the camera to arrive.
/// </summary>
public sealed class HostViewExportManager : HostObservableState, IViewExportManager
{
    private readonly TryGetRenderingSession _tryGetRenderingSession;
    private readonly ICadRenderingSync _renderingSync;
    private int _exports;
    private int _cameraUpdates;

    public HostViewExportManager(TryGetRenderingSession tryGetRenderingSession, ICadRenderingSync renderingSync)
    {
        _tryGetRenderingSession = tryGetRenderingSession;
        _renderingSync = renderingSync;
    }

    public bool IsExportInProgress => Volatile.Read(ref _exports) > 0;

    public bool IsCameraUpdateInProgress => Volatile.Read(ref _cameraUpdates) > 0;

    public async Task ExportViewAsync(ICadView view)
    {
        await ExportAsync(view, waitForCamera: false).ConfigureAwait(false);
    }

    public Task<SetCameraResult> ExportViewAsyncAndAwaitCameraTransitionAsync(ICadView view) => ExportAsync(view, waitForCamera: true);

    private async Task<SetCameraResult> ExportAsync(ICadView view, bool waitForCamera)
    {
        ArgumentNullException.ThrowIfNull(view);
        var session = _tryGetRenderingSession();
        if (session is null)
        {
            // No renderer running: the view is shown first when the next session starts.
            await _renderingSync.PreselectViewForNextStartAsync(view).ConfigureAwait(false);
            return SetCameraResult.Success;
        }

        Change(ref _exports, +1, nameof(IsExportInProgress));
        if (waitForCamera)
        {
            Change(ref _cameraUpdates, +1, nameof(IsCameraUpdateInProgress));
        }

        try
        {
            return await session.ExportViewAsync(view).ConfigureAwait(false);
        }
        finally
        {
            if (waitForCamera)
            {
                Change(ref _cameraUpdates, -1, nameof(IsCameraUpdateInProgress));
            }

            Change(ref _exports, -1, nameof(IsExportInProgress));
        }
    }

    private void Change(ref int counter, int delta, string property)
    {
        var now = Interlocked.Add(ref counter, delta);
        if ((delta > 0 && now == 1) || (delta < 0 && now == 0))
        {
            Raise(property);
        }
    }
}
