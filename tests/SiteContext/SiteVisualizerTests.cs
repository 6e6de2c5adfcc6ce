/*
 * Runs the site-context import through the host's dialog and then hands the stored geometry and
 * terrain to the visualizer with one building marked hidden. It checks that the renderer got
 * entities and that showing that building adds more. The order matters: the dialog must finish
 * loading before the import, and the import must run before the data is read from storage.
 */
using Eltador.Cad.Documents;
using Eltador.Host;
using Eltador.Progress;
using Eltador.RendererApi;
using Eltador.SiteContext.DataTypes;
using Eltador.ViewModels.SiteContext;
using Xunit;

namespace Eltador.ViewModels.Tests.SiteContext;

public sealed class SiteVisualizerTests : IDisposable
{
    private readonly SiteHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task SendsTheSiteContextStraightToTheRendererAndShowsHiddenItems()
    {
        var visualizer = _host.Resolve<ISiteContextVisualizer>();
        var scene = await _host.OpenSceneAsync();
        var dialog = await _host.OnUiAsync(() => _host.Resolve<SiteContextImportDialogViewModel>());
        // Importing while the dialog still loads would race its setup.
        await SiteHost.WaitUntilAsync(() => !dialog.IsLoading);
        await dialog.ImportAsync(new ProgressInfo(), new HostDocumentAccess(scene.Document, _host.Resolve<ICadDocuments>()));
        _host.Resolve<ISiteContextStorage>().SiteContextData.TryGetStoredData(scene.Document, out var data);
        // Exactly one building named "City Hall" must come from the import, or Single throws.
        var cityHall = data.Geometry.Select(g => g.MetaData).OfType<SiteContextBuildingMetaData>().Single(b => b.Name == "City Hall");
        var renderer = _host.Resolve<EltadorInstance>().State;

        visualizer.SendSiteContextWithWorldUpdate(new SiteContextTransferArgs
        {
            Data = [.. data.Geometry, .. data.TerrainSegments],
            HiddenData = new HashSet<SiteContextMetaData> { cityHall },
            ElevationData = data.ElevationData,
        });

        // This count, taken while City Hall is hidden, is the baseline for the last assertion.
        int sent = renderer.EntityGroups[2].Count;
        Assert.True(sent > 0);
        Assert.True(visualizer.IsAnySiteContextElementVisible);

        // Showing the one hidden building has to push that entity group past the baseline.
        visualizer.ShowItems([cityHall]);
        Assert.True(renderer.EntityGroups[2].Count > sent);
    }
}
