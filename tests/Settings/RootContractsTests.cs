/*
 * Tests contracts shared by the host root: capture protection of the live viewport, the ambient
 * CAD execution context, lazy paging of web query results, and vetoes on GUI mode changes. Each
 * test builds its subject directly or resolves only the capture state it needs.
 */
using Eltador.Cad.FlatWorld;
using Eltador.Cad.RenderingSync;
using Eltador.Cad.Views;
using Eltador.Host;
using Eltador.ViewModels.Renderer;
using Eltador.WebServices;
using GlmSharp;
using Xunit;

namespace Eltador.ViewModels.Tests.Settings;

public class RootContractsTests : ContainerTestBase
{
    [Fact]
    public async Task HoldsLiveViewportCallsUntilCaptureIsAvailableAndForwardsOnlyTheLatest()
    {
        var captureState = (HostApiCaptureState)Resolve<IApiCaptureState>();
        // Capture is switched on before the wrapper is built, so the first calls are held.
        captureState.State = CaptureStates.CaptureScreenshot;
        var inner = new RecordingViewport();
        var protection = new LiveViewportCaptureProtection(inner, captureState);
        var first = new PerspectiveCamera { Position = new dvec3(1, 0, 0) };
        var second = new PerspectiveCamera { Position = new dvec3(2, 0, 0) };

        var firstCall = protection.SetCameraAsync(first);
        var secondCall = protection.SetCameraAsync(second);
        Assert.Empty(inner.Cameras);

        captureState.State = CaptureStates.NotCapturing;
        // Both held calls complete once capture ends. The five-second limit makes a stuck call
        // fail the test instead of hanging it.
        await Task.WhenAll(firstCall, secondCall).WaitAsync(TimeSpan.FromSeconds(5));

        // Only the later camera reaches the inner viewport; the earlier held call is dropped.
        Assert.Equal([second], inner.Cameras);
        // With capture off, calls pass straight through to the inner viewport.
        await protection.SetCameraAsync(first);
        Assert.Equal([second, first], inner.Cameras);
    }

    [Fact]
    public async Task CadTriggeredUpdatesWaitForTheWorldUpdateUnlessAContextSaysOtherwise()
    {
        Assert.True(CadExecutionContext.Current.WaitForWorldUpdate);

        using (CadExecutionContext.SetContext(new CadExecutionContext { WaitForWorldUpdate = false }))
        {
            // Yielding resumes the method after an await, showing that the context set here still
            // holds there.
            await Task.Yield();
            Assert.False(CadExecutionContext.Current.WaitForWorldUpdate);
        }

        // Disposing the scope brings back the default, which waits for the world update.
        Assert.True(CadExecutionContext.Current.WaitForWorldUpdate);
    }

    [Fact]
    public async Task PagesWebQueryResultsLazilyAndFetchesEachPageOnce()
    {
        var items = Enumerable.Range(0, 45).ToArray();
        var requestedPages = new List<int>();
        Task<PaginationResult<int>> Request(string query, PageOptions options, CancellationToken ct)
        {
            lock (requestedPages) requestedPages.Add(options.Page);
            return Task.FromResult(new PaginationResult<int>
            {
                Page = options.Page, PageSize = options.PageSize, TotalCount = items.Length,
                Values = items.Skip(options.Page * options.PageSize).Take(options.PageSize).ToArray(),
            });
        }
        // Page 0 is fetched up front and handed to the result. The log is then cleared so that
        // only lazy fetches are counted.
        var result = new PagedQueryResult<string, PaginationResult<int>, int>(Request, "q", await Request("q", new PageOptions { Page = 0, PageSize = 20 }, default));
        requestedPages.Clear();

        // With a page size of 20, index 44 is on page 2 (44 / 20) and 41 is on the same page, so
        // page 2 is fetched once. GetAllDataAsync then fetches only the missing page 1, giving [1,
        // 2].
        Assert.Equal(44, await result.GetDataAsync(44));
        Assert.Equal(41, await result.GetDataAsync(41));
        Assert.Equal(items, await result.GetAllDataAsync());

        Assert.Equal(45, result.Count);
        Assert.Equal([1, 2], requestedPages.Order());
    }

    [Theory]
    [InlineData(new bool[0], false)]
    [InlineData(new[] { false, false }, false)]
    [InlineData(new[] { false, true }, true)]
    public async Task AGuiModeChangeIsCancelledWhenAHandlerVetoes(bool[] answers, bool cancelled)
    {
        var args = new GuiModeChangingEventArgs(GuiMode.Default, GuiMode.VideoEditor);
        foreach (var answer in answers)
        {
            args.AddShouldCancelTask(Task.FromResult(answer));
        }

        // No tasks, or only false answers, let the change go ahead; a single true among them
        // cancels it.
        Assert.Equal(cancelled, await args.ShouldCancelAsync());
    }
}
