/*
 * Checks the binary per-instance material customization format, how it tolerates unknown entries
 * and refuses unknown versions, and how the local asset source resolves files and sorts requested
 * packages into loaded and failed.
 */
using Eltador.Cad.Assets;
using Eltador.ViewModels.Assets;
using Eltador.ViewModels.Assets.Customization;
using Xunit;

namespace Eltador.ViewModels.Tests.Assets;

/// <summary>Per-instance material customizations, local asset files and package availability.</summary>
public sealed class AssetFormatTests : IDisposable
{
    private readonly AssetsHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public void StoresMaterialCustomizationsInTheVersion1BinaryLayout()
    {
        var customizations = new PlacedAssetCustomizations(new Dictionary<(short MeshIndex, short SubmeshIndex), IMaterialCustomizationData>
        {
            [(0, 1)] = new AlternativeMaterial { MaterialIndex = 5 },
        });

        var bytes = Convert.FromBase64String(customizations.Serialized);

        // Layout read from the bytes: version 1, a four-byte entry count of 1, mesh index 0 and
        // submesh index 1 as two-byte values, type byte 2, a four-byte payload length of 2, then
        // material index 5 as two bytes; the round trip must give an equal value.
        Assert.Equal(new byte[] { 1, 1, 0, 0, 0, 0, 0, 1, 0, 2, 2, 0, 0, 0, 5, 0 }, bytes);
        Assert.Equal(customizations, PlacedAssetCustomizations.Deserialize(customizations.Serialized));
    }

    [Fact]
    public void ReadsBackPartialMaterialsAndSkipsUnknownCustomizationTypes()
    {
        var partial = new PlacedAssetPartialMaterial { Albedo_R = 0.5f, Albedo_G = 0.25f, Albedo_B = 1f };
        var known = Convert.FromBase64String(new PlacedAssetCustomizations(
            new Dictionary<(short MeshIndex, short SubmeshIndex), IMaterialCustomizationData> { [(2, 3)] = partial }).Serialized);
        // Two entries: an unknown type 9 with a 3-byte payload, then the partial material.
        var data = new List<byte> { 1, 2, 0, 0, 0, 0, 0, 0, 0, 9, 3, 0, 0, 0, 7, 7, 7 };
        // Skip(5) drops the version byte and the four-byte count of the one-entry blob, so only
        // its entry is appended after the unknown one and the header count of 2 holds.
        data.AddRange(known.Skip(5));

        var read = PlacedAssetCustomizations.Deserialize(Convert.ToBase64String(data.ToArray()))!.Value;

        Assert.Equal(partial, Assert.Single(read.SubmeshMaterials).Value);
        Assert.Equal(((short)2, (short)3), read.SubmeshMaterials.Keys.Single());
    }

    [Fact]
    public void RefusesAnUnknownCustomizationVersion()
    {
        // Version byte 2 with an empty count is refused.
        Assert.Throws<NotSupportedException>(() => PlacedAssetCustomizations.Deserialize(Convert.ToBase64String([2, 0, 0, 0, 0])));
    }

    [Fact]
    public async Task ResolvesLocalAssetFilesAndSplitsPackagesByAvailability()
    {
        var chair = Guid.NewGuid();
        var table = Guid.NewGuid();
        var folder = _host.WriteLocalAsset(chair, "Chair");
        _host.UseLocalLibrary();
        var resolver = _host.Resolve<IAssetComponentResolver>();

        var path = await resolver.ResolveAssetFileProvider(AssetSourceType.Local).GetFilePathAsync(chair);
        // The chair is asked for twice but is expected only once among the loaded ids; the table
        // was never written, so it fails.
        var result = resolver.ResolveAssetPackageLoader(AssetSourceType.Local).LoadPackages([chair, table, chair]);

        Assert.Equal(Path.Combine(folder, $"{chair}.gltf"), path);
        Assert.Equal([chair], result.LoadedAssetIds);
        Assert.Equal([table], result.FailedAssetIds);
    }

    [Fact]
    public void ResolvingComponentsWithoutASourceIsRefused()
    {
        var resolver = _host.Resolve<IAssetComponentResolver>();

        Assert.Throws<NotImplementedException>(() => resolver.ResolveAssetDefinitionLoader(default));
    }
}
