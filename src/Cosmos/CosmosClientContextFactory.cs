/*
 * Builds one CosmosClientContext per CosmosClientType, describing the host CAD application, the
 * plugin version and the UI language. Each context is cached in a ConcurrentDictionary for the
 * life of this factory. Repeated CreateContext calls for a type return the same context, so its
 * generated ids stay the same across calls.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Chaos.Cosmos.Client;
using Eltador.Cad;
using Eltador.EltadorSettings.Localization;
using Eltador.License.Services;

namespace Eltador.ViewModels.Cosmos;

public class CosmosClientContextFactory : ICosmosClientContextFactory
{
    private readonly ConcurrentDictionary<CosmosClientType, CosmosClientContext> _clientContextCache = new();

    private readonly ICadEnvironment _cadEnvironment;
    private readonly IProductVersionReader _productVersionReader;
    private readonly ILanguagesProvider _languagesProvider;

    public CosmosClientContextFactory(ICadEnvironment cadEnvironment,
        IProductVersionReader productVersionReader,
        ILanguagesProvider languagesProvider)
    {
        _cadEnvironment = cadEnvironment;
        _productVersionReader = productVersionReader;
        _languagesProvider = languagesProvider;
    }

    /// <summary>
    /// On concurrent first calls for one type, GetOrAdd may run CreateContextCore more than once,
    /// but only one result is stored and returned to all callers.
    /// </summary>
    public CosmosClientContext CreateContext(CosmosClientType clientType) =>
        _clientContextCache.GetOrAdd(clientType, CreateContextCore);

    private CosmosClientContext CreateContextCore(CosmosClientType clientType)
    {
        // Both ids are new random Guids, created once per client type, so each type has its own
        // ImporterId and ClientId.
        var importerId = Guid.NewGuid().ToString();
        var clientId = Guid.NewGuid().ToString();
        var hostName = _cadEnvironment.HostBrandName;
        var hostVersion = _cadEnvironment.CadVersionInformation.ToSemanticString();
        var pluginName = "Eltador3D";
        var pluginVersion = _productVersionReader.ProductVersion.ToString(3);
        var languageCode = GetCountryCode(_languagesProvider.ActiveLanguage);

        return new CosmosClientContext
        {
            ImporterId = importerId,
            ClientId = clientId,
            HostName = hostName,
            HostVersion = hostVersion,
            PluginName = pluginName,
            PluginVersion = pluginVersion,
            LanguageCode = languageCode,
        };
    }

    /// <summary>
    /// Maps the culture name to a region-qualified code. Only the exact names listed match, so a
    /// specific culture such as de-AT, or any unlisted language, falls back to en-US.
    /// </summary>
    private static string GetCountryCode(CultureInfo culture) => culture.Name switch
    {
        "de" => "de-DE",
        "es" => "es-ES",
        "fr" => "fr-FR",
        "it" => "it-IT",
        "ja" => "ja-JP",
        "nl" => "nl-NL",
        "pl" => "pl-PL",
        "pt-BR" => "pt-BR",
        "zh-Hans" => "zh-CN",
        _ => "en-US",
    };
}
