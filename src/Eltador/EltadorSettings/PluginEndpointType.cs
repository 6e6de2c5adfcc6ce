/*
 * Lists the plugin endpoint targets: production, sandbox or local.
 */
namespace Eltador.EltadorSettings;

public enum PluginEndpointType
{
    Production,
    Sandbox,
    Local,
}
