/*
 * Checks how a site-context configuration is written into and read back from a drawing's embedded
 * data, and that reading finds nothing where nothing was stored.
 */
using Eltador.Cad.EmbeddedData;
using Eltador.SiteContext;
using Eltador.SiteContext.Geocoding;
using Eltador.ViewModels.SiteContext;
using GlmSharp;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Eltador.ViewModels.Tests.SiteContext;

public sealed class SiteStorageTests : IDisposable
{
    private readonly SiteHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task StoresTheSiteContextConfigurationInTheDrawingAndReadsItBack()
    {
        var document = await _host.OpenDocumentAsync();
        var storage = _host.Resolve<ISiteContextStorage>();
        var configuration = new SiteContextConfiguration
        {
            ImportParameters = new SiteContextImportParameters { AreaSize = new dvec2(1500, 800), AreaCenter = new GeocodingPoint(48.2, 16.37) },
            Transformation = mat4.Translate(1, 2, 3),
            Visibility = new SiteContextVisibility { AreStreetsHidden = true },
        };

        await storage.SiteContextConfiguration.StoreDataAsync(document, configuration);

        // Reads the raw JSON. The area size is stored as the string "1500,800" and the
        // transformation as 16 numbers, one per entry of the 4 × 4 matrix.
        var stored = _host.Resolve<ICadEmbeddedData>().SiteContextConfiguration.GetAllStoredData(document).Single();
        var json = JObject.Parse(stored.Data);
        Assert.Equal("1500,800", (string?)json["ImportParameters"]!["AreaSize"]);
        Assert.Equal(16, ((JArray)json["Transformation"]!).Count);
        // Reading through storage restores a size, transformation and visibility equal to those
        // stored.
        Assert.True(storage.SiteContextConfiguration.TryGetStoredData(document, out var read));
        Assert.Equal(new dvec2(1500, 800), read!.ImportParameters.AreaSize);
        Assert.Equal(configuration.Transformation, read.Transformation);
        Assert.Equal(configuration.Visibility, read.Visibility);
    }

    [Fact]
    public async Task ReadsNothingFromADrawingWithoutSiteContextOrWithoutADocument()
    {
        var document = await _host.OpenDocumentAsync();
        var storage = _host.Resolve<ISiteContextStorage>();

        Assert.False(storage.SiteContextConfiguration.TryGetStoredData(document, out _));
        // A null document reads as nothing stored, as does a freshly opened drawing. The
        // controller then finds no import parameters either.
        Assert.False(storage.SiteContextConfiguration.TryGetStoredData(null, out _));
        Assert.False(_host.Resolve<ISiteContextController>().TryLoadImportParameters(out _));
    }
}
