/*
 * Checks how collaboration issues meet the 3D view. A new issue takes its position from an entity
 * pick and its camera from where the renderer started. An issue viewport becomes a coloured
 * annotation, and hovering or clicking it is routed back to the panel. The camera adapter flies to
 * a viewpoint and levels it. Every test builds its issue through CreateIssueAsync, which opens a
 * document, starts the renderer at (0, 1, 5) and commits on the host dispatcher, so the renderer
 * is already running before any pin or camera call.
 */
using Eltador.Host;
using Eltador.RendererApi;
using Eltador.ViewModels.Collaboration;
using GlmSharp;
using Xunit;

namespace Eltador.ViewModels.Tests.Collaboration;

/// <summary>Placing issues, their pins (hover and pick) and flying to a viewpoint (levelling the camera) on the renderer stand-in.</summary>
public sealed class IssuesInTheViewTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance of this class for each test and calls Dispose afterwards, so
    /// each test gets its own host.
    /// </summary>
    private readonly CollaborationHost _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// Resolved on every access, so assertions read the renderer state as it is at that moment.
    /// </summary>
    private EltadorRendererState Renderer => _host.Resolve<EltadorInstance>().State;

    /// <summary>
    /// beforeCommit runs on the dispatcher after the issue gets its title but before
    /// CommitIssueAsync, so a test can act on the uncommitted issue. If it throws, the exception
    /// escapes the whole call and no issue is committed.
    /// </summary>
    private async Task<(CollaborationPanelViewModel Panel, ICollaborationIssue Issue)> CreateIssueAsync(Func<ICollaborationIssue, CollaborationPanelViewModel, Task>? beforeCommit = null)
    {
        await _host.OpenDocumentAsync();
        // The camera starts at (0, 1, 5), which the tests later expect as the issue's camera
        // position and as the pin position.
        _host.StartRenderer(new vec3(0, 1, 5));
        return await _host.Dispatcher.RunAsync(async () =>
        {
            var settings = _host.Resolve<CollaborationSettingsViewModel>();
            settings.Username = "ann";
            // The settings are applied before the panel is resolved, under the same name that is
            // later passed to CommitIssueAsync.
            settings.ApplySettings();
            var panel = _host.Resolve<CollaborationPanelViewModel>();
            panel.BeginLoadIssues(CollaborationPanelViewModel.DefaultSortDescription);
            var issue = await panel.CreateNewIssueAsync();
            issue.Title = "Crack";
            if (beforeCommit != null)
            {
                await beforeCommit(issue, panel);
            }

            // The issue returned is the one CommitIssueAsync yields. The panel comes back with it
            // so tests can check hover and selection.
            return (panel, await panel.CommitIssueAsync(new CollaborationIssueSaveArgs { Issue = issue, Username = "ann" }));
        });
    }

    [Fact]
    public async Task PlacesANewIssueWhereTheUserPicks()
    {
        var (_, issue) = await CreateIssueAsync(async (issue, panel) =>
        {
            // The wait is started before the pick is reported, so the selection report cannot
            // arrive before anything is listening.
            var waiting = panel.WaitForNewIssuePositionAsync(issue.DefaultViewport, CancellationToken.None);
            // The last argument (2, 0, 3) is the picked point. The test expects it to become the
            // issue position while the camera position stays (0, 1, 5).
            _host.Resolve<HostSelectionState>().ReportEntitySelection(1, 1, default, SelectionStatusChange.Select, new vec3(2, 0, 3));
            await waiting;
        });

        Assert.Equal(new vec3(2, 0, 3), issue.DefaultViewport.Position);
        Assert.Equal(new vec3(0, 1, 5), issue.DefaultViewport.CameraPosition);
    }

    [Fact]
    public async Task CancelsWaitingForAPickWhenTheRendererStops()
    {
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => CreateIssueAsync(async (issue, panel) =>
        {
            var waiting = panel.WaitForNewIssuePositionAsync(issue.DefaultViewport, CancellationToken.None);
            // Stopping the renderer while the wait is pending must end it with
            // OperationCanceledException, even though the token passed is CancellationToken.None.
            _host.Resolve<EltadorInstance>().Stop();
            await waiting;
        }));
    }

    [Fact]
    public async Task PinsAnIssueInTheViewAndPicksItThere()
    {
        var (panel, issue) = await CreateIssueAsync();
        var pins = _host.Resolve<RendererIssuesManager>();

        // Add returns true for this viewport, and the pin is then found in the renderer's
        // annotations under the issue id.
        Assert.True(pins.Add(issue.DefaultViewport));
        var pin = Renderer.Annotations[issue.Id];
        // No pick was made for this issue, and its pin sits at (0, 1, 5), where the camera
        // started.
        Assert.Equal(new vec3(0, 1, 5), pin.Position);
        var color = issue.State.Color;
        // The state colour uses 0 to 255 channels and the pin colour 0 to 1, so a channel of 255
        // becomes 1.
        Assert.Equal(new vec3(color.Red, color.Green, color.Blue) / 255f, pin.Color);

        var selection = _host.Resolve<HostSelectionState>();
        // A Change report acts as hover and sets HoveredIssue, while a Select report sets
        // ActiveIssue.
        selection.ReportAnnotationSelection(issue.Id, SelectionStatusChange.Change);
        Assert.Same(issue, panel.HoveredIssue);
        selection.ReportAnnotationSelection(issue.Id, SelectionStatusChange.Select);
        Assert.Same(issue, panel.ActiveIssue);

        pins.Remove(issue.Id);
        Assert.Empty(Renderer.Annotations);
    }

    [Fact]
    public async Task FliesToAnIssuesViewpointAndLevelsTheCamera()
    {
        var (_, issue) = await CreateIssueAsync();
        var camera = _host.Resolve<CollaborationIssueCameraAdapter>();
        // The camera is moved to (9, 9, 9) and rolled 0.3 radians about the Z axis, so the flight
        // has a real distance and roll to undo.
        using (var scope = _host.Resolve<EltadorInstance>().BeginApiScope())
        {
            scope.TryGetCameraApi(out var api);
            var elsewhere = new EltadorAPI.CameraParams { Position = new vec3(9, 9, 9), Orientation = quat.FromAxisAngle(0.3f, vec3.UnitZ) };
            api.SetCamera(in elsewhere);
        }

        Assert.True(await camera.MoveCameraToAsync(issue.DefaultViewport));
        Assert.Equal(new vec3(0, 1, 5), Renderer.Camera.Position);

        // The camera is rolled again at the viewpoint's own position, so only levelling is left
        // for ResetCamera.
        using (var scope = _host.Resolve<EltadorInstance>().BeginApiScope())
        {
            scope.TryGetCameraApi(out var api);
            var rolled = new EltadorAPI.CameraParams { Position = new vec3(0, 1, 5), Orientation = quat.FromAxisAngle(0.3f, vec3.UnitZ) };
            api.SetCamera(in rolled);
        }

        Assert.True(camera.ResetCamera());
        // Levelled means the camera's up vector has no x component (checked to 4 decimals), while
        // the position is kept.
        var up = Renderer.Camera.Orientation * vec3.UnitY;
        Assert.Equal(0f, up.x, 4);
        Assert.Equal(new vec3(0, 1, 5), Renderer.Camera.Position);
    }

    [Fact]
    public async Task CannotFlyToAViewpointWithoutCamera()
    {
        var (_, issue) = await CreateIssueAsync();
        // Without a camera position MoveCameraToAsync throws InvalidOperationException instead of
        // returning false.
        issue.DefaultViewport.CameraPosition = null;

        await Assert.ThrowsAsync<InvalidOperationException>(() => _host.Resolve<CollaborationIssueCameraAdapter>().MoveCameraToAsync(issue.DefaultViewport));
    }
}
