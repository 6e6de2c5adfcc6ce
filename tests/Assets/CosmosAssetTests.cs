/*
 * Exercises the content-service side of the asset layer against packages that an AssetsHost writes
 * under its root, resolving the data provider, tile factory, local content client and name
 * provider from the host's container. Each test first writes packages with WriteCosmosPackage.
 * Where a test needs the content app to hold a revision already, it then calls StorePackage on the
 * LocalCosmosClient before it queries the provider. A new AssetsHost is built for each test
 * instance and disposed after it, so files and state do not carry over from one test to the next.
 */
using Chaos.Cosmos.Client;
using Eltador.Cad.Assets;
using Eltador.ViewModels.Assets;
using Eltador.ViewModels.Assets.Cosmos;
using Xunit;

namespace Eltador.ViewModels.Tests.Assets;

/// <summary>Assets of the content service (its local replacement under the root's Servers/Cosmos).</summary>
public sealed class CosmosAssetTests : IDisposable
{
    /// <summary>
    /// Fixed id shared by the tests here; the variant and unknown ids are fresh GUIDs, so they
    /// cannot collide with it.
    /// </summary>
    private static readonly Guid Sofa = Guid.Parse("50fa0000-0000-0000-0000-000000000001");

    private readonly AssetsHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task DescribesAContentServiceAssetWithNameOutlineAndDownscaledPreview()
    {
        // A 1000 by 333 preview comes back as 400 by 133: scaling the width down to 400 is a
        // factor of 0.4, and 333 × 0.4 = 133.2 becomes 133.
        _host.WriteCosmosPackage(Sofa, "Sofa", revision: 3, previewWidth: 1000, previewHeight: 333);
        var provider = _host.Resolve<ICosmosAssetDataProvider>();

        var definition = await provider.GetAssetDefinitionAsync(Sofa, 3);
        var staticData = await provider.GetAssetStaticDataAsync([Sofa]);

        Assert.Equal((Sofa, 3, "Sofa"), (definition.Id, definition.Revision, definition.Name));
        Assert.Equal((400, 133), (definition.PreviewImage.Width, definition.PreviewImage.Height));
        Assert.Equal(3, definition.Outline.Points.Length);
        Assert.Equal("Sofa", staticData.GetName(Sofa));
        var tagIds = await provider.GetTagIdsAsync([Sofa]);
        // Assert.Single both checks that the sofa carries exactly one tag id and returns it for
        // the comparison with 7.
        Assert.Equal(7u, Assert.Single(tagIds[Sofa]));
    }

    [Fact]
    public async Task BuildsTheAssetTileOfAContentServiceAssetWithAllItsVariants()
    {
        var blue = Guid.NewGuid();
        // Both variant packages are written, so the tile can read each variant's own name and
        // attributes from its package.
        _host.WriteCosmosPackage(Sofa, "Sofa", variants: [Sofa, blue]);
        _host.WriteCosmosPackage(blue, "Blue sofa", attributes: ["CustomizableMaterial"]);

        var asset = await _host.Resolve<AssetViewModelFactory>().GenerateFromCosmosAsync(Sofa, CancellationToken.None);

        // A variant counts as having material customization when its package carries the
        // CustomizableMaterial attribute: the blue variant has it, the sofa itself does not.
        Assert.Equal([(Sofa, "Sofa", false), (blue, "Blue sofa", true)], asset.Variants.Select(v => (v.VariantId, v.Name, v.HasMaterialCustomization)));
        Assert.True(asset.IsPublic);
    }

    [Fact]
    public async Task LoadsAPackageTheContentAppHasDownloaded()
    {
        _host.WriteCosmosPackage(Sofa, "Sofa");
        // StorePackage puts the package into the content app's store, so LoadAssetPackageAsync can
        // load it; the extracted model then sits in the provider's cache folder, named after the
        // id.
        _host.Resolve<LocalCosmosClient>().StorePackage(Sofa.ToString(), 0);
        var provider = _host.Resolve<ICosmosAssetDataProvider>();

        var package = await provider.LoadAssetPackageAsync(Sofa);

        Assert.Equal(Sofa, package.Id);
        Assert.True(File.Exists(Path.Combine(provider.GetAssetPackageCachePath(Sofa), $"{Sofa}.gltf")));
    }

    [Fact]
    public async Task DownloadsExtractsAndLoadsANewerRevisionOfAPackage()
    {
        _host.WriteCosmosPackage(Sofa, "Sofa", revision: 1);
        _host.Resolve<LocalCosmosClient>().StorePackage(Sofa.ToString(), 0);
        // Revision 1 is stored first and revision 2 is written to the service afterwards, so the
        // store is one revision behind and the download has to fetch and extract the newer one,
        // reported as RevisionNumber 2.
        _host.WriteCosmosPackage(Sofa, "Sofa", revision: 2);
        var provider = _host.Resolve<ICosmosAssetDataProvider>();

        var result = await provider.DownloadAssetsToCacheAsync([Sofa]);
        var package = await provider.LoadAssetPackageAsync(Sofa);

        Assert.Empty(result.Failed);
        Assert.True(File.Exists(result.Succeeded[Sofa].PackagePath));
        Assert.Equal(2u, result.Succeeded[Sofa].RevisionNumber);
        Assert.Equal(Sofa, package.Id);
        Assert.Single(Assert.Single(package.AssetDefinition.Variants).Meshes);
    }

    [Fact]
    public async Task APackageWhoseArchiveIsMissingFromTheStoreIsDownloadedAndLoadedAgain()
    {
        _host.WriteCosmosPackage(Sofa, "Sofa");
        _host.Resolve<LocalCosmosClient>().StorePackage(Sofa.ToString(), 0);
        var provider = _host.Resolve<ICosmosAssetDataProvider>();
        // The first load runs while the archive still exists; the archive is then deleted and
        // RefreshCachedAssets called, and the second load still has to produce the package.
        await provider.LoadAssetPackageAsync(Sofa);
        // The content app's store still lists the revision, but its archive is gone.
        File.Delete(Path.Combine(_host.RootFolder, "Servers", "Cosmos", "Store", Sofa.ToString(), "1", $"{Sofa}.zip"));
        provider.RefreshCachedAssets([Sofa]);

        var package = await provider.LoadAssetPackageAsync(Sofa);

        Assert.Equal(Sofa, package.Id);
    }

    [Fact]
    public async Task APackageUnknownToTheServiceOrWithoutAnEltadorModelFails()
    {
        var withoutModel = Guid.NewGuid();
        // withModel: false writes a package without a model, which the download reports as an
        // AssetPackageException or a subclass of it, since exactMatch is false.
        _host.WriteCosmosPackage(withoutModel, "Material only", withModel: false);
        var unknown = Guid.NewGuid();
        var provider = _host.Resolve<ICosmosAssetDataProvider>();

        // Both ids end up in Failed, keyed by id, and nothing lands in Succeeded; the unknown id
        // was never written, and its message says it is not available.
        var result = await provider.DownloadAssetsToCacheAsync([unknown, withoutModel]);

        Assert.Empty(result.Succeeded);
        Assert.Contains("not available in Cosmos", result.Failed[unknown].Message);
        Assert.IsType<AssetPackageException>(result.Failed[withoutModel], exactMatch: false);
    }

    [Fact]
    public async Task ADownloadTheContentAppReportsAsFailedFailsThePackage()
    {
        _host.WriteCosmosPackage(Sofa, "Sofa", revision: 1);
        _host.Resolve<LocalCosmosClient>().StorePackage(Sofa.ToString(), 0);
        _host.WriteCosmosPackage(Sofa, "Sofa", revision: 2);
        // The content app cannot write revision 2 into its store.
        File.WriteAllText(Path.Combine(_host.RootFolder, "Servers", "Cosmos", "Store", Sofa.ToString(), "2"), "");
        var provider = _host.Resolve<ICosmosAssetDataProvider>();

        var result = await provider.DownloadAssetsToCacheAsync([Sofa]);

        Assert.Equal($"Asset package {Sofa} failed to download. Status='Failed'", Assert.IsType<AssetPackageException>(result.Failed[Sofa]).Message);
    }

    [Fact]
    public async Task ResolvesDisplayNamesOfLocalAndContentServiceAssets()
    {
        var chair = Guid.NewGuid();
        _host.WriteLocalAsset(chair, "Chair");
        _host.UseLocalLibrary();
        _host.WriteCosmosPackage(Sofa, "Sofa");
        var names = _host.Resolve<IAssetNameProvider>();

        // A single call resolves names across both sources; the result is keyed by AssetReference,
        // that is by source type together with id.
        var result = await names.TryGetNamesAsync([new AssetReference(AssetSourceType.Local, chair), new AssetReference(AssetSourceType.Cosmos, Sofa)], CancellationToken.None);

        Assert.Equal("Chair", result[new AssetReference(AssetSourceType.Local, chair)]);
        Assert.Equal("Sofa", result[new AssetReference(AssetSourceType.Cosmos, Sofa)]);
    }

    [Fact]
    public async Task AnUnknownLocalAssetIsLeftOutOfTheNames()
    {
        _host.UseLocalLibrary();
        var names = _host.Resolve<IAssetNameProvider>();

        var result = await names.TryGetNamesAsync([new AssetReference(AssetSourceType.Local, Guid.NewGuid())], CancellationToken.None);

        // An unknown id produces no entry at all rather than a null or placeholder name, so
        // callers must allow for a missing key.
        Assert.Empty(result);
    }
}
