/*
 * Drives the video path editor against the running renderer. The constructor starts the renderer,
 * and view model work runs on the HostDispatcher, because the editor is created and changed there.
 * Keyframes are appended by moving the renderer camera first and then calling AppendKeyframe, so
 * each keyframe records the camera position. Renderer changes come back asynchronously, so the
 * tests wait until the editor lists the expected keyframes before they assert.
 */
using Eltador.Host;
using Eltador.RendererApi;
using Eltador.VideoRecording;
using Eltador.ViewModels.VideoRecording;
using GlmSharp;
using Xunit;

namespace Eltador.ViewModels.Tests.Render;

public sealed class VideoPathTests : IDisposable
{
    private readonly RenderHost _host = new();

    public VideoPathTests() => _host.Resolve<EltadorInstance>().Start();

    public void Dispose() => _host.Dispose();

    private EltadorRendererState Renderer => _host.Resolve<EltadorInstance>().State;

    /// <summary>
    /// The editor is resolved on the dispatcher thread, as its later property changes are.
    /// </summary>
    private Task<VideoEditorViewModel> OpenEditorAsync() =>
        _host.Resolve<HostDispatcher>().InvokeAsync(() => _host.Resolve<VideoEditorViewModel>());

    /// <summary>Moves the renderer camera and appends a keyframe there, as the user does with the editor.</summary>
    private async Task AppendAtAsync(VideoEditorViewModel editor, float x)
    {
        // The API scope is disposed before the append runs, so the camera change is applied by
        // then.
        using (var api = _host.Resolve<EltadorInstance>().BeginApiScope())
        {
            api.TryGetCameraApi(out var camera);
            camera.GetCamera(out var parameters);
            parameters.Position = new vec3(x, 1.7f, 0);
            // Only x changes; the height stays at 1.7 and z at 0.
            camera.SetCamera(in parameters);
        }

        await _host.Resolve<HostDispatcher>().InvokeAsync(editor.AppendKeyframe);
    }

    [Fact]
    public async Task BuildsAPathFromTheRendererCameraAndSkipsAroundIt()
    {
        var editor = await OpenEditorAsync();
        await AppendAtAsync(editor, 0);
        await AppendAtAsync(editor, 5);
        await AppendAtAsync(editor, 10);
        await RenderHost.WaitUntilAsync(() => editor.Keyframes.Count == 3, "three keyframes");

        Assert.Equal(3, Renderer.Keyframes.Count);
        // Three keyframes at x = 0, 5 and 10 give the path a non-zero length.
        Assert.True(editor.PathHasLength);

        await _host.Resolve<HostDispatcher>().InvokeAsync(() => editor.SelectedKeyframe = editor.Keyframes[1]);
        // Selecting a keyframe enters it in the renderer and opens its details.
        Assert.Equal(1, Renderer.EnteredKeyframeIndex);
        Assert.NotNull(editor.KeyframeViewModel);

        await _host.Resolve<HostDispatcher>().InvokeAsync(() => editor.SelectedKeyframe = editor.Keyframes[2]);
        await _host.Resolve<HostDispatcher>().InvokeAsync(editor.SkipForward);
        // Skipping forward from the last keyframe wraps around to index 0.
        await RenderHost.WaitUntilAsync(() => Renderer.EnteredKeyframeIndex == 0, "wrap to the first keyframe");
    }

    [Fact]
    public async Task DeletingTheSelectedKeyframeClearsItsDetails()
    {
        var editor = await OpenEditorAsync();
        var ui = _host.Resolve<HostDispatcher>();
        await AppendAtAsync(editor, 0);
        await AppendAtAsync(editor, 5);
        await AppendAtAsync(editor, 10);
        await RenderHost.WaitUntilAsync(() => editor.Keyframes.Count == 3, "three keyframes");
        await ui.InvokeAsync(() => editor.SelectedKeyframe = editor.Keyframes[1]);

        await ui.InvokeAsync(() => editor.DeleteKeyframe(editor.SelectedKeyframe));

        Assert.Equal(2, editor.Keyframes.Count);
        // Deleting the selected keyframe clears both the selection and its details.
        Assert.Null(editor.SelectedKeyframe);
        Assert.Null(editor.KeyframeViewModel);
    }

    [Fact]
    public async Task SetsThePathLengthAndShowsItInWholeSeconds()
    {
        var editor = await OpenEditorAsync();

        await _host.Resolve<HostDispatcher>().InvokeAsync(() => editor.PathLength = TimeSpan.FromSeconds(12.6));

        // The renderer receives the exact duration of 12.6 s, while the editor shows it rounded to
        // whole seconds, 13 s.
        Assert.Equal(12.6f, Renderer.VideoPathParams.totalDurationSeconds, 3);
        Assert.Equal(TimeSpan.FromSeconds(13), editor.PathLength);
    }

    [Fact]
    public async Task PreviewsFromTheSelectedKeyframe()
    {
        var editor = await OpenEditorAsync();
        await AppendAtAsync(editor, 0);
        await AppendAtAsync(editor, 5);
        await AppendAtAsync(editor, 10);
        await RenderHost.WaitUntilAsync(() => editor.Keyframes.Count == 3, "three keyframes");
        await _host.Resolve<HostDispatcher>().InvokeAsync(() => editor.SelectedKeyframe = editor.Keyframes[1]);

        await _host.Resolve<HostDispatcher>().InvokeAsync(editor.StartPreview);
        await RenderHost.WaitUntilAsync(() => editor.IsPreviewing, "the preview running");
        Assert.True(Renderer.IsPreviewRunning);

        // Simulating the end of playback on the renderer makes the editor leave preview mode.
        Renderer.CompleteVideoPreview();
        await RenderHost.WaitUntilAsync(() => !editor.IsPreviewing, "the preview stopped");
    }

    [Fact]
    public async Task PinsAKeyframeTimestampOnlyBetweenItsNeighbours()
    {
        var editor = await OpenEditorAsync();
        var ui = _host.Resolve<HostDispatcher>();
        await AppendAtAsync(editor, 0);
        await AppendAtAsync(editor, 5);
        await AppendAtAsync(editor, 10);
        await RenderHost.WaitUntilAsync(() => editor.Keyframes.Count == 3, "three keyframes");
        await ui.InvokeAsync(() => editor.SelectedKeyframe = editor.Keyframes[2]);
        // The last keyframe is pinned at 5 s, which sets the upper bound for the middle one.
        await ui.InvokeAsync(() => editor.KeyframeViewModel.Timestamp = TimeSpan.FromSeconds(5));
        await ui.InvokeAsync(() => editor.SelectedKeyframe = editor.Keyframes[1]);
        var middle = editor.KeyframeViewModel;

        Assert.True(middle.CanOverrideTimestamp);
        // 6 s lies past the 5 s neighbour, so the setter throws and the renderer keyframe stays
        // unpinned.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => ui.InvokeAsync(() => middle.Timestamp = TimeSpan.FromSeconds(6)));
        Assert.False(Renderer.Keyframes[1].hasTimestamp);

        // 3 s lies between the neighbours, so it is pinned and the override flag is set.
        await ui.InvokeAsync(() => middle.Timestamp = TimeSpan.FromSeconds(3));

        Assert.True(Renderer.Keyframes[1].hasTimestamp);
        Assert.Equal(3f, Renderer.Keyframes[1].timestampSeconds, 3);
        Assert.True(middle.OverrideTimestamp);
    }

    [Fact]
    public async Task RestoresAStoredPathOnADocumentSwitch()
    {
        var editor = await OpenEditorAsync();
        await AppendAtAsync(editor, 0);
        await AppendAtAsync(editor, 5);
        await RenderHost.WaitUntilAsync(() => editor.Keyframes.Count == 2, "two keyframes");
        var video = _host.Resolve<IVideoEditor>();
        // The stored path is taken before the clear, so it can be restored afterwards.
        var stored = video.GetVideoPath();
        var changes = new List<VideoPathChangedEventArgs>();
        video.PathChanged += (_, e) => changes.Add(e);

        video.ClearVideoPath();
        Assert.Empty(Renderer.Keyframes);

        // Restoring as a document switch raises PathChanged with no Action.
        video.SetVideoPath(stored, isDocumentSwitch: true);

        Assert.Equal(2, Renderer.Keyframes.Count);
        Assert.Contains(changes, c => c.Action == null);
        await RenderHost.WaitUntilAsync(() => editor.Keyframes.Count == 2, "the restored keyframes listed");
    }

    [Fact]
    public async Task ListsKeyframesTheUserAddsInTheRenderer()
    {
        var editor = await OpenEditorAsync();

        // Keyframes created inside the renderer also appear in the editor list, without any
        // AppendKeyframe call.
        Renderer.SimulateKeyframeCreatedInteractively();
        Renderer.SimulateKeyframeCreatedInteractively();

        await RenderHost.WaitUntilAsync(() => editor.Keyframes.Count == 2, "the keyframes added in the renderer");
    }
}
