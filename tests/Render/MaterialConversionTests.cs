/*
 * Tests conversion of a CAD glass material to the renderer's material using RedGlass: a red-tinted
 * texture albedo whose ImageTexture has no image, with a transparency of opacity 0.3 and
 * refractive index 1.4.
 */
using Eltador.Cad.Materials;
using Eltador.ViewModels.Renderer;
using GlmSharp;
using Xunit;

namespace Eltador.ViewModels.Tests.Render;

public sealed class MaterialConversionTests : IDisposable
{
    private readonly RenderHost _host = new();

    public void Dispose() => _host.Dispose();

    private static GlassMaterial RedGlass() => new()
    {
        Name = "Red glass",
        Albedo = new TextureAlbedoSettings { Texture = new ImageTexture(), TintColor = (ColorSource)new dvec3(1, 0, 0) },
        Transparency = new AlphaTransparencySettings { Opacity = 0.3, RefractiveIndex = 1.4 },
    };

    [Fact]
    public void ConvertsGlassWithItsTintAsDiffuseColourAndReportsTheBrokenTexture()
    {
        var converter = _host.Resolve<CadMaterialConverter>();

        // The empty texture does not stop CadMaterialConverter. It comes back as the single
        // warning, while name, tint, opacity and refraction carry over.
        var exported = converter.Convert(RedGlass(), out Exception[] warnings);

        Assert.Equal("Red glass", exported.Name);
        Assert.Equal(5ul, exported.Material.materialType);
        Assert.Equal((1f, 0f, 0f), (exported.Material.diffuseColorR, exported.Material.diffuseColorG, exported.Material.diffuseColorB));
        Assert.Equal(0.3f, exported.Material.opacity, 5);
        Assert.Equal(1.4f, exported.Material.refraction, 5);
        Assert.Single(warnings);
    }

    [Fact]
    public void LetsABrokenTextureFailTheConversionWhenNoWarningsAreCollected()
    {
        var converter = _host.Resolve<RendererMaterialConverter>();

        // With no out array to collect warnings, the same empty texture makes
        // RendererMaterialConverter throw.
        Assert.ThrowsAny<Exception>(() => converter.Convert(RedGlass()));
    }
}
