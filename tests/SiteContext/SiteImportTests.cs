/*
 * Runs full site-context imports through the import dialog on a scene opened in a SiteHost. The
 * tests check what ends up in the drawing's storage, in the controller and in the scene. Each test
 * opens a scene, creates the dialog on the UI thread, waits for it to load, and calls ImportAsync
 * with a document access built from the scene's document.
 */
using Eltador.Cad.Documents;
using Eltador.Host;
using Eltador.Progress;
using Eltador.SiteContext.DataTypes;
using Eltador.ViewModels.SiteContext;
using Xunit;

namespace Eltador.ViewModels.Tests.SiteContext;

public sealed class SiteImportTests : IDisposable
{
    private readonly SiteHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task ImportsSiteContextAndStoresItInTheDrawing()
    {
        var scene = await _host.OpenSceneAsync();
        var dialog = await _host.OnUiAsync(() => _host.Resolve<SiteContextImportDialogViewModel>());
        await SiteHost.WaitUntilAsync(() => !dialog.IsLoading);
        var controller = _host.Resolve<ISiteContextController>();

        // The import writes both the configuration and the data into the drawing. The parameters
        // read back through the controller must match the dialog's area centre.
        await dialog.ImportAsync(new ProgressInfo(), new HostDocumentAccess(scene.Document, _host.Resolve<ICadDocuments>()));

        var storage = _host.Resolve<ISiteContextStorage>();
        Assert.True(storage.SiteContextConfiguration.TryGetStoredData(scene.Document, out var configuration));
        Assert.True(configuration!.TerrainSynchronised);
        Assert.True(storage.SiteContextData.TryGetStoredData(scene.Document, out var data));
        Assert.Contains(data.Geometry, g => g.MetaData is SiteContextBuildingMetaData { Name: "City Hall" });
        Assert.Contains(data.RawStreetData, s => s.MetaData is SiteContextStreetMetaData { Name: "Ringstrasse" });
        Assert.NotEmpty(data.TerrainSegments);
        Assert.Contains(controller.LoadedMetaData!, m => m is SiteContextStreetMetaData);
        Assert.NotEmpty(scene.SiteContext.Items);
        Assert.True(controller.TryLoadImportParameters(out var parameters));
        Assert.Equal(dialog.Parameters.AreaCenter, parameters.AreaCenter);
    }

    [Fact]
    public async Task ACancelledReimportKeepsTheStoredSiteContextShown()
    {
        var scene = await _host.OpenSceneAsync();
        var dialog = await _host.OnUiAsync(() => _host.Resolve<SiteContextImportDialogViewModel>());
        await SiteHost.WaitUntilAsync(() => !dialog.IsLoading);
        var access = new HostDocumentAccess(scene.Document, _host.Resolve<ICadDocuments>());
        await dialog.ImportAsync(new ProgressInfo(), access);
        // Number of items shown after the first, complete import.
        int shown = scene.SiteContext.Items.Count();

        // The token is already cancelled. ThrowsAnyAsync also accepts derived exceptions such as
        // TaskCanceledException. The shown items and the stored data must stay as the first import
        // left them.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => dialog.ImportAsync(new ProgressInfo(), access, new CancellationToken(true)));

        Assert.Equal(shown, scene.SiteContext.Items.Count());
        Assert.True(_host.Resolve<ISiteContextStorage>().SiteContextData.TryGetStoredData(scene.Document, out _));
    }

    [Fact]
    public async Task AnUnreadableElevationFileStopsTheImportBeforeAnythingIsStored()
    {
        // A separate host whose root receives an elevation file holding invalid JSON, written in
        // the constructor before the container is built.
        using var host = new SiteHost(root =>
        {
            Directory.CreateDirectory(Path.Combine(root, "Servers", "SiteContext"));
            File.WriteAllText(Path.Combine(root, "Servers", "SiteContext", "heights.json"), "not json");
        });
        var scene = await host.OpenSceneAsync();
        var dialog = await host.OnUiAsync(() => host.Resolve<SiteContextImportDialogViewModel>());
        await SiteHost.WaitUntilAsync(() => !dialog.IsLoading);

        // ThrowsAsync requires exactly ElevationException. Afterwards no configuration is stored
        // and the importing flag is cleared.
        await Assert.ThrowsAsync<ElevationException>(
            () => dialog.ImportAsync(new ProgressInfo(), new HostDocumentAccess(scene.Document, host.Resolve<ICadDocuments>())));

        Assert.False(host.Resolve<ISiteContextStorage>().SiteContextConfiguration.TryGetStoredData(scene.Document, out _));
        Assert.False(host.Resolve<Eltador.SiteContext.SiteContextState>().IsImporting);
    }
}
