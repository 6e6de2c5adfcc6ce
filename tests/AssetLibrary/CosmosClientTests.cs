/*
 * Checks the content-app client context that identifies the plugin: one cached context per client
 * type, holding the product name, the three-part product version and the UI language code, and the
 * browser address the URI builder makes from it.
 */
using Eltador.Cad;
using Eltador.License.Services;
using Eltador.ViewModels.Cosmos;
using Xunit;

namespace Eltador.ViewModels.Tests.AssetLibrary;

public sealed class CosmosClientTests
{
    /// <summary>
    /// A bare "de" is expected to map to "de-DE", while the regional "de-AT" is expected to fall
    /// back to "en-US".
    /// </summary>
    [Theory]
    [InlineData("de", "de-DE")]
    [InlineData("de-AT", "en-US")]
    public void IdentifiesThePluginToTheContentAppAndBuildsTheBrowserAddress(string language, string languageCode)
    {
        using var host = new AssetLibraryHost(language);
        var factory = host.Resolve<ICosmosClientContextFactory>();

        var context = factory.CreateContext(CosmosClientType.RendererAssetLibrary);

        Assert.Same(context, factory.CreateContext(CosmosClientType.RendererAssetLibrary));
        Assert.NotSame(context, factory.CreateContext(CosmosClientType.AssetLibrary));
        var cad = host.Resolve<ICadEnvironment>();
        var version = host.Resolve<IProductVersionReader>().ProductVersion.ToString(3);
        Assert.Equal(("Eltador3D", version, languageCode), (context.PluginName, context.PluginVersion, context.LanguageCode));
        var uri = new CosmosClientUriBuilder(CosmosClientType.RendererAssetLibrary).WithContext(context).Build();
        // The medium joins the CAD host brand and its semantic version with a dash, escaped, with
        // escaped spaces turned into plus signs.
        Assert.Equal(
            "https://127.0.0.1:30306/?theme=light&utm_campaign=cosmos&feature=eltador_set&retain_multi_select=true" +
            $"&utm_source=Eltador3D-{version}&utm_medium={Uri.EscapeDataString(cad.HostBrandName + "-" + cad.CadVersionInformation.ToSemanticString()).Replace("%20", "+")}" +
            $"&importer_id={context.ImporterId}&lang={languageCode}",
            uri.AbsoluteUri);
    }
}
