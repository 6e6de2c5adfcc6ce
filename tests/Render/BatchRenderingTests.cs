/*
 * Tests the batch-rendering view models over a RenderHost: the view selector built from the CAD
 * views of open documents, the persisted option for exporting view geometry, and the helper that
 * names output image files. The view selector must be resolved on the host dispatcher and its
 * ViewUpdateTask awaited before its lists are read. After that, selection flows both down, with
 * AllSelected setting every view, and up, with clearing one view turning AllSelected and its
 * document group to null.
 */
using Eltador.Cad.Views;
using Eltador.Host;
using Eltador.ViewModels.Screenshot;
using GlmSharp;
using Xunit;

namespace Eltador.ViewModels.Tests.Render;

public sealed class BatchRenderingTests : IDisposable
{
    private readonly RenderHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task ListsTheViewsOfEachDocumentInNaturalOrderAndSelectsThemAll()
    {
        var views = _host.Resolve<CadViews>();
        var house = await _host.OpenAsync("House.dwg");
        var shed = await _host.OpenAsync("Shed.dwg");
        // Views are added out of order so the listing's sorting shows: View 10 before View 2, and
        // Door before Back.
        foreach (var (document, name) in new[] { (house, "View 10"), (house, "View 2"), (shed, "Door"), (shed, "Back") })
            await views.AddViewAsync(document, name, new PerspectiveCamera { Position = new dvec3(1, 2, 3) });

        // The selector is created through the dispatcher and fills its view list asynchronously,
        // hence the await on ViewUpdateTask.
        var selector = await _host.Resolve<HostDispatcher>().InvokeAsync(() => _host.Resolve<ViewSelectorViewModel>());
        await selector.ViewUpdateTask;

        // The filter keeps only the two documents opened in this test.
        var groups = selector.ViewsByDocument.Where(g => g.Document == house || g.Document == shed).ToArray();
        Assert.Equal(2, groups.Length);
        // Natural order compares the numbers by value, so View 2 comes before View 10, where plain
        // text order would put it after.
        Assert.Equal(["View 2", "View 10"], selector.Views.Where(v => v.Document == house).Select(v => v.Name));
        Assert.Equal(["Back", "Door"], selector.Views.Where(v => v.Document == shed).Select(v => v.Name));

        selector.AllSelected = true;
        Assert.All(selector.Views, v => Assert.True(v.IsSelected));

        selector.Views.First(v => v.Name == "Door").IsSelected = false;
        // With some views selected and some not, the tri-state flags report null instead of true
        // or false.
        Assert.Null(selector.AllSelected);
        Assert.Null(groups.Single(g => g.Document == shed).IsSelected);

        // Views linked to no visual preset render in perspective; only selected views are looked at.
        var perspective = _host.Resolve<PerspectiveViewsProvider>();
        perspective.UpdateViewsProjectionState(selector.Views);
        Assert.Equal(selector.Views.Count(v => v.IsSelected), perspective.GetViewsWithPerspectiveState().Count);
        Assert.DoesNotContain(selector.Views.First(v => v.Name == "Door").View, perspective.ViewIsPerspectiveLookup.Keys);
    }

    [Fact]
    public void SavesTheViewGeometryOptionOnlyWhenItChanges()
    {
        var options = _host.Resolve<BatchRenderingViewModel>();
        // The files present before the change are recorded so the single new file the setter
        // writes can be found.
        var settingsFiles = Directory.GetFiles(_host.Root, "*", SearchOption.AllDirectories);
        var changed = new List<string?>();
        options.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        var initial = options.ExportViewGeometryWithinSameProject;

        options.ExportViewGeometryWithinSameProject = !initial;

        Assert.Equal(!initial, options.ExportViewGeometryWithinSameProject);
        Assert.Contains(nameof(BatchRenderingViewModel.ExportViewGeometryWithinSameProject), changed);
        var saved = Directory.GetFiles(_host.Root, "*", SearchOption.AllDirectories).Except(settingsFiles).Single();
        Assert.Contains(nameof(BatchRenderingViewModel.ExportViewGeometryWithinSameProject), File.ReadAllText(saved));

        File.Delete(saved);
        // Setting the value the option already has writes nothing, so the deleted file is not
        // recreated.
        options.ExportViewGeometryWithinSameProject = !initial;
        Assert.False(File.Exists(saved));
    }

    [Fact]
    public void NamesOutputFilesAfterTheViewAndNumbersThemWhenTaken()
    {
        var pattern = RenderImageFileHelper.GetFilePattern(_host.Root, "png");
        Directory.CreateDirectory(_host.Root);

        var first = RenderImageFileHelper.GetFileName("Hall", pattern);
        File.WriteAllText(first, "");
        var second = RenderImageFileHelper.GetFileName("Hall", pattern);

        // The name is Eltador_, then a timestamp to the second, an underscore and the view name.
        Assert.Matches(@"Eltador_\d{4}-\d\d-\d\d-\d\d-\d\d-\d\d_Hall\.png$", first);
        // When the name is taken, a counter starting at 0 is appended.
        Assert.EndsWith("_Hall_0.png", second);
        // A slash in the view name becomes an underscore, so the view name does not create a
        // subfolder.
        Assert.EndsWith("_a_b.png", RenderImageFileHelper.GetFileName("a/b", pattern));
        Assert.True(RenderImageFileHelper.FileNameHasValidLength(first));
        // A 260-character name plus its extension is over the length limit.
        Assert.False(RenderImageFileHelper.FileNameHasValidLength(Path.Combine(_host.Root, new string('x', 260) + ".png")));
    }
}
