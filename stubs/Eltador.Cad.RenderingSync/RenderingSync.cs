// Stand-in for the CAD host program: the live link between the CAD viewport and the renderer.
using Eltador.Cad.Documents;
using Eltador.Cad.FlatWorld;
using Eltador.Cad.Views;
using GlmSharp;

namespace Eltador.Cad.RenderingSync;

/// <summary>Which document and view the renderer currently shows.</summary>
public sealed record ViewportContext(ICadDocument Document, ICadView? View);

/// <summary>What the host sends with a new viewport context; null members are unchanged.</summary>
public sealed record ViewContent
{
    public IFlatWorldHandle? World { get; init; }
    public Camera? Camera { get; init; }
    public SunPosition? SunPosition { get; init; }
    public GlobalSectionPlanes? GlobalSectionPlanes { get; init; }
}

/// <summary>Section planes (a, b, c, d of ax+by+cz+d=0), most important first.</summary>
public sealed record GlobalSectionPlanes(dvec4[] SectionPlanes);

/// <summary>The current viewport captured by the renderer, to create a CAD view from.</summary>
public sealed record ViewportSnapshot(ICadDocument Document, Camera Camera, SunPosition? SunPosition);

/// <summary>Progress of an export in percent (0-100) with a text.</summary>
public readonly record struct ProgressInfo(double Progress, string Description);

public interface IExportProgress : IAsyncDisposable
{
    Task ReportProgressAsync(ProgressInfo progress);
}

/// <summary>The renderer side of the live link; the host calls it when the design or the viewport changes.</summary>
public interface ILiveViewport
{
    Task<ViewportSnapshot?> CaptureCurrentViewportAsync();
    Task InitializeContextAsync(ViewportContext context, ViewContent content, bool forceUpdate = true);
    Task SetCameraAsync(Camera camera);
    Task SetGlobalSectionPlanesAsync(GlobalSectionPlanes globalSectionPlanes);
    Task SetSunPositionAsync(SunPosition sunPosition);
    Task SetWorldAsync(IFlatWorldHandle world);
    Task SetAreLiveUpdatesBlockedByCadAsync(bool areLiveUpdatesBlockedByCad);
    Task SetAreLiveUpdatesRequestedAsync(bool areLiveUpdatesRequested);
    Task SetBimTrackIssueTransformationAsync(dmat4 transformation);
    Task SetCameraSyncStateAsync(bool isActive);
    Task SetViewportResolutionAsync(int pixelWidth, int pixelHeight);
    Task<IExportProgress> StartExportAsync();
    Task FinishExportAsync();
}
