/*
 * Follows the scene's assets from content store to paper-model settings. Two packages are written
 * to the content store, and only the person is tagged with the People category id. Both are placed
 * into the active document as create operations, and the renderer session is started until the
 * scene holds both assets. Selecting the person's variant in the paper-model view model marks the
 * People category, and clearing that box empties the stored filter setting.
 */
using Eltador.Cad.Assets;
using Eltador.Cad.RenderingSync;
using Eltador.EltadorSettings;
using Eltador.ViewModels.PaperModel;
using Eltador.ViewModels.Settings.Visual;
using Xunit;
using Setting = Eltador.EltadorSettings.Setting;

namespace Eltador.ViewModels.Tests.Assets;

/// <summary>The paper-model settings list names the scene's content-service assets and files them under their category.</summary>
public sealed class PaperModelAssetListTests : IDisposable
{
    /// <summary>
    /// These are fixed ids, so the test can find each asset again by VariantId.
    /// </summary>
    private static readonly Guid Person = Guid.Parse("9e0e0000-0000-0000-0000-000000000183");
    private static readonly Guid Chair = Guid.Parse("9e0e0000-0000-0000-0000-000000000007");

    private readonly AssetsHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task FilesTheScenesAssetsUnderTheirPaperModelCategory()
    {
        _host.WriteCosmosPackage(Person, "Walking woman", tagId: PaperModelConstants.GetCategoryId(PaperModelFilterCategories.People));
        // The chair gets no tag, so it stays outside the People category.
        _host.WriteCosmosPackage(Chair, "Chair");
        var document = await _host.OpenDocumentAsync();
        await _host.Resolve<Eltador.Cad.Documents.CadDocuments>().ActivateAsync(document);
        foreach (var (id, name) in new[] { (Person, "Walking woman"), (Chair, "Chair") })
        {
            // Each package is stored in the local client before its create operation places it
            // into the document.
            _host.Resolve<Chaos.Cosmos.Client.LocalCosmosClient>().StorePackage(id.ToString(), 0);
            await _host.Resolve<CadRenderingSync>().ExecuteAssetOperationsAsync(document, null,
                new CreateOperation { Asset = new PlaceableAsset { AssetSource = AssetSourceType.Cosmos, Id = id, Name = name } });
        }

        _host.Resolve<Eltador.RendererApi.EltadorInstance>().Start();
        var window = _host.Resolve<Eltador.ViewModels.Renderer.RendererWindowViewModel>();
        await window.StartCadRenderingSessionAsync(Task.CompletedTask, CancellationToken.None);
        await AssetsHost.WaitUntilAsync(() => window.Scene?.Assets.Assets.Count == 2);
        using var paperModel = _host.Resolve<PaperModelSettingsViewModel>();
        // The paper-model list fills asynchronously, so the test waits for the person's variant
        // name to appear.
        await AssetsHost.WaitUntilAsync(() => paperModel.AvailableAssets.Any(a => a.VariantName == "Walking woman"));
        var person = paperModel.AvailableAssets.Single(a => a.VariantId == Person);

        var ui = _host.Resolve<IDispatcher>();
        // All persistent ids of the person's asset are passed, so the whole variant is selected.
        ui.Invoke(() => paperModel.AddAssetSelection(Person, person.PersistentIds.ToArray()));

        Assert.True(paperModel.IsPeopleCategorySelected);
        // Clearing the category's box takes its assets out of the paper-model set again.
        ui.Invoke(() => paperModel.IsPeopleCategorySelected = false);
        Assert.Empty(PaperModelConvert.Parse(_host.Resolve<ISettingsDataProvider>().CurrentSettingsData.GetValue<Setting.PaperModelFilterInstances, string>()));
    }
}
