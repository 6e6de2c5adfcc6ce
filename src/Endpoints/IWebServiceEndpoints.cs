using Eltador.EltadorSettings;

namespace Eltador.ViewModels.Endpoints;

/// <summary>
/// The web-services endpoint the application talks to. Setting it switches the live endpoint;
/// storing the choice is the caller's job (the project settings).
/// </summary>
public interface IWebServiceEndpoints
{
    PluginEndpointType CurrentEndpointType { get; set; }
}
