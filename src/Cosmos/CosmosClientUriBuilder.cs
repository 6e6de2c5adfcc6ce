/*
 * Assembles the local client Uri for a CosmosClientType from several parts, in order. A fixed base
 * comes first, with a path added only for AIMaterialGenerator. Then come fixed query flags, a
 * multi-select flag for the two asset library types, and finally the caller's parameters.
 * Parameters are gathered by the fluent WithParameter and WithContext calls and read only when
 * Build runs.
 */
using System.Text;
using System.Web;
using Chaos.Cosmos.Client;

namespace Eltador.ViewModels.Cosmos;

public class CosmosClientUriBuilder
{
    private readonly CosmosClientType _clientType;

    /// <summary>
    /// Keyed by name, so setting a parameter twice keeps the last value and the name appears once
    /// in the Uri.
    /// </summary>
    private readonly Dictionary<string, string> _queryParameters = new();

    public CosmosClientUriBuilder(CosmosClientType clientType)
    {
        _clientType = clientType;
    }

    public Uri Build()
    {
        var clientUrlStringBuilder = new StringBuilder("https://127.0.0.1:30306");

        if (_clientType == CosmosClientType.AIMaterialGenerator)
        {
            clientUrlStringBuilder.Append("/generate-material");
        }

        // Append static query parameters
        clientUrlStringBuilder.Append("?theme=light");
        clientUrlStringBuilder.Append("&utm_campaign=cosmos");
        clientUrlStringBuilder.Append("&feature=eltador_set");

        if (_clientType == CosmosClientType.AssetLibrary)
        {
            clientUrlStringBuilder.Append("&hide_multi_select=true");
        }
        else if (_clientType == CosmosClientType.RendererAssetLibrary)
        {
            clientUrlStringBuilder.Append("&retain_multi_select=true");
        }

        // Append dynamic query parameters
        foreach (var parameter in _queryParameters)
        {
            // Only these dynamic names and values are URL-encoded; callers pass raw text, while
            // the fixed parameters above are written unchanged.
            var encodedName = HttpUtility.UrlEncode(parameter.Key);
            var encodedValue = HttpUtility.UrlEncode(parameter.Value);
            clientUrlStringBuilder.Append($"&{encodedName}={encodedValue}");
        }

        return new Uri(clientUrlStringBuilder.ToString());
    }

    public CosmosClientUriBuilder WithParameter(string name, object value)
    {
        // Convert.ToString formats with the current culture, so a double may get a comma as
        // decimal separator in some cultures. A null value becomes an empty string.
        _queryParameters[name] = Convert.ToString(value);
        return this;
    }

    /// <summary>
    /// A string is stored unchanged, without going through Convert.ToString.
    /// </summary>
    public CosmosClientUriBuilder WithParameter(string name, string value)
    {
        _queryParameters[name] = value;
        return this;
    }

    /// <summary>
    /// Adds four parameters from the context. utm_medium joins HostName and HostVersion with a
    /// hyphen, the same way utm_source joins the plugin fields.
    /// </summary>
    public CosmosClientUriBuilder WithContext(CosmosClientContext clientContext)
    {
        // Example: plugin "Eltador3D" at "4.2.1" gives utm_source=Eltador3D-4.2.1.
        return WithParameter("utm_source", clientContext.PluginName + "-" + clientContext.PluginVersion)
            .WithParameter("utm_medium", clientContext.HostName + "-" + clientContext.HostVersion)
            .WithParameter("importer_id", clientContext.ImporterId)
            .WithParameter("lang", clientContext.LanguageCode);
    }
}
