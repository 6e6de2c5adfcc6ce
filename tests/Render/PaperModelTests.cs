/*
 * Tests the paper-model rendering style: the filter that decides which objects render as paper
 * model, the provider of white variants of materials, and the customization state that adds picked
 * scene assets to the stored instance list or removes them. The filter reads the current settings:
 * rendering style, include or exclude mode, a category set, and the instance list stored as a JSON
 * array of persistent-id arrays. Changing these settings raises the filter's StateChanged.
 */
using System.Collections.Immutable;
using Eltador.Cad.ExportedWorld;
using Eltador.Cad.FlatWorld;
using Eltador.Cad.RenderingSync;
using Eltador.EltadorSettings;
using Eltador.RendererApi;
using Eltador.SceneModel;
using Eltador.ViewModels.PaperModel;
using Xunit;
using Setting = Eltador.EltadorSettings.Setting;

namespace Eltador.ViewModels.Tests.Render;

public sealed class PaperModelTests : IDisposable
{
    private const uint PeopleCategory = 183;
    private readonly RenderHost _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// Every row sets the People category and the instance chair/7. Row by row: Include passes an
    /// object with PeopleCategory; Exclude drops it; Include drops an object whose only category is
    /// 507; with no category, Include passes only the stored instance; Exclude passes an object
    /// that is neither; the Standard style passes nothing, stored or not.
    /// </summary>
    [Theory]
    [InlineData(BasicTypes.RenderingStyle.PaperModel, PaperModelFilterType.Include, new uint[] { PeopleCategory }, false, true)]
    [InlineData(BasicTypes.RenderingStyle.PaperModel, PaperModelFilterType.Exclude, new uint[] { PeopleCategory }, false, false)]
    [InlineData(BasicTypes.RenderingStyle.PaperModel, PaperModelFilterType.Include, new uint[] { 507 }, false, false)]
    [InlineData(BasicTypes.RenderingStyle.PaperModel, PaperModelFilterType.Include, new uint[0], true, true)]
    [InlineData(BasicTypes.RenderingStyle.PaperModel, PaperModelFilterType.Exclude, new uint[0], false, true)]
    [InlineData(BasicTypes.RenderingStyle.Standard, PaperModelFilterType.Include, new uint[] { PeopleCategory }, true, false)]
    public void DecidesWhichObjectsRenderAsPaperModel(BasicTypes.RenderingStyle style, PaperModelFilterType type, uint[] categories, bool idIsStored, bool expected)
    {
        var filter = _host.Resolve<IPaperModelFilterProvider>();
        var settings = _host.Resolve<ISettingsDataProvider>().CurrentSettingsData;
        var changes = 0;
        filter.StateChanged += (_, _) => changes++;

        settings.SetValue<Setting.RenderingStyle, BasicTypes.RenderingStyle>(style);
        settings.SetValue<Setting.PaperModelFilterType, PaperModelFilterType>(type);
        settings.SetValue<Setting.PaperModelFilterCategories, PaperModelFilterCategories>(PaperModelFilterCategories.People);
        settings.SetValue<Setting.PaperModelFilterInstances, string>("[[\"chair\",\"7\"]]");

        // The settings writes must raise StateChanged at least once.
        Assert.True(changes > 0);
        var id = new CadPersistentId(idIsStored ? ["chair", "7"] : ["table", "1"]);
        Assert.Equal(expected, filter.PassesFilter(id, [.. categories]));
    }

    [Fact]
    public void MakesOneWhiteVariantPerMaterial()
    {
        var provider = _host.Resolve<PaperModelMaterialProvider>();
        var brick = new Material { Name = "Brick" };

        var first = provider.GetPaperModelMaterialFor(brick);

        // The variant is cached per material, so the same source returns the same object, named
        // after it and marked white.
        Assert.Same(first, provider.GetPaperModelMaterialFor(brick));
        Assert.Equal("Paper model - Brick", first.Name);
        Assert.True(first.MaterialData.isWhiteModeMaterial);
        // A null material maps to the shared default variant.
        Assert.Same(PaperModelMaterialProvider.DefaultMaterial, provider.GetPaperModelMaterialFor(null));
    }

    [Fact]
    public async Task TogglesThePickedObjectsInThePaperModelSet()
    {
        var document = await _host.OpenAsync();
        var contents = ImmutableDictionary<FlatWorldContentId, ExportedModelContent>.Empty
            .Add(new FlatWorldContentId(1), new ExportedAsset { Source = Eltador.Cad.Assets.AssetSourceType.Local, Id = Guid.NewGuid() });
        var instances = ImmutableDictionary<FlatWorldContentInstanceId, FlatWorldContentInstance>.Empty
            .Add(new FlatWorldContentInstanceId(11), new FlatWorldContentInstance { Content = new FlatWorldContentId(1), PersistentId = ["a"], FamilyClass = FamilyClass.Asset })
            .Add(new FlatWorldContentInstanceId(12), new FlatWorldContentInstance { Content = new FlatWorldContentId(1), PersistentId = ["b"], FamilyClass = FamilyClass.Asset });
        // Starting the session gives a scene whose asset list fills from the world that is set
        // next.
        var scene = (await _host.StartSessionAsync()).Scene!;
        // The assets' packages are not in the library: the scene logs that it cannot show them, but lists them.
        await _host.Resolve<CadRenderingSync>().SetWorldAsync(document,
            new FlatWorldSnapshot(instances, contents, ImmutableDictionary<FlatWorldMaterialId, WorldGraphMaterial>.Empty));
        // Setting the world returns before the scene lists the assets, so the test polls until
        // both are there.
        await RenderHost.WaitUntilAsync(() => scene.Assets.Assets.Count == 2, "the two assets in the scene");
        var settings = _host.Resolve<ISettingsDataProvider>().CurrentSettingsData;
        // Instance a starts in the paper-model set and b does not.
        settings.SetValue<Setting.PaperModelFilterInstances, string>("[[\"a\"]]");
        var customization = _host.Resolve<PaperModelCustomizationState>();

        // Customization is enabled before the assets are selected, so the selections count as
        // picks.
        Assert.True(customization.TryEnable());
        foreach (var asset in scene.Assets.Assets.OfType<Eltador.ViewModels.Assets.AssetSceneItem>())
            scene.Assets.SelectedAssets.Add(asset);
        Assert.True(customization.HasChanges);
        // ApplyChanges writes the toggled set to the setting: picking a removes it and picking b
        // adds it, which leaves only b.
        customization.ApplyChanges();
        Assert.True(customization.TryDisable());

        Assert.Equal("[[\"b\"]]", settings.GetValue<Setting.PaperModelFilterInstances, string>());
    }
}
