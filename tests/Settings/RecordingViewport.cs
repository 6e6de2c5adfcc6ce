/*
 * Provides an ILiveViewport for tests that records, in call order, each ViewportContext passed to
 * InitializeContextAsync and each Camera passed to SetCameraAsync. Every other setter completes at
 * once without effect, and CaptureCurrentViewportAsync yields null. StartExportAsync hands back a
 * progress object whose reports and disposal do nothing, so export code can run to its end.
 */
using Eltador.Cad.FlatWorld;
using Eltador.Cad.RenderingSync;
using Eltador.Cad.Views;
using GlmSharp;

namespace Eltador.ViewModels.Tests.Settings;

/// <summary>A renderer viewport that records what the CAD side sends it.</summary>
public sealed class RecordingViewport : ILiveViewport
{
    public List<Camera> Cameras { get; } = new();
    public List<ViewportContext> Contexts { get; } = new();

    public Task<ViewportSnapshot?> CaptureCurrentViewportAsync() => Task.FromResult<ViewportSnapshot?>(null);
    /// <summary>
    /// Each exported document arrives here as a context, which is what the export tests count.
    /// </summary>
    public Task InitializeContextAsync(ViewportContext context, ViewContent content, bool forceUpdate = true) { Contexts.Add(context); return Task.CompletedTask; }
    public Task SetCameraAsync(Camera camera) { Cameras.Add(camera); return Task.CompletedTask; }
    public Task SetGlobalSectionPlanesAsync(GlobalSectionPlanes globalSectionPlanes) => Task.CompletedTask;
    public Task SetSunPositionAsync(SunPosition sunPosition) => Task.CompletedTask;
    public Task SetWorldAsync(IFlatWorldHandle world) => Task.CompletedTask;
    public Task SetAreLiveUpdatesBlockedByCadAsync(bool areLiveUpdatesBlockedByCad) => Task.CompletedTask;
    public Task SetAreLiveUpdatesRequestedAsync(bool areLiveUpdatesRequested) => Task.CompletedTask;
    public Task SetBimTrackIssueTransformationAsync(dmat4 transformation) => Task.CompletedTask;
    public Task SetCameraSyncStateAsync(bool isActive) => Task.CompletedTask;
    public Task SetViewportResolutionAsync(int pixelWidth, int pixelHeight) => Task.CompletedTask;
    /// <summary>
    /// A fresh no-op Progress is returned per export, so the caller can report to it and dispose
    /// it.
    /// </summary>
    public Task<IExportProgress> StartExportAsync() => Task.FromResult<IExportProgress>(new Progress());
    public Task FinishExportAsync() => Task.CompletedTask;

    private sealed class Progress : IExportProgress
    {
        public Task ReportProgressAsync(ProgressInfo progress) => Task.CompletedTask;
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
