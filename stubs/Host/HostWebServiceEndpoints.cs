// Stand-in for the renderer's host program: which web-services endpoint is live (IWebServiceEndpoints); each endpoint type's address is a setting of the host (the local replacement servers on 127.0.0.1 by default), never a fixed external address.
using Eltador.EltadorSettings;
using Eltador.ViewModels.Endpoints;

namespace Eltador.Host;

/// <summary>The base address of each endpoint type; the host fills them from its configuration.</summary>
public sealed class HostEndpointAddresses
{
    public Uri Production { get; init; } = new("http://127.0.0.1:30400/");
    public Uri Sandbox { get; init; } = new("http://127.0.0.1:30401/");
    public Uri Local { get; init; } = new("http://127.0.0.1:30402/");

    public Uri Get(PluginEndpointType type) => type switch
    {
        PluginEndpointType.Production => Production,
        PluginEndpointType.Sandbox => Sandbox,
        PluginEndpointType.Local => Local,
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, null),
    };

    /// <summary>Reads ELTADOR_ENDPOINT_PRODUCTION / _SANDBOX / _LOCAL where set; the rest stay on 127.0.0.1.</summary>
    public static HostEndpointAddresses FromEnvironment()
    {
        var defaults = new HostEndpointAddresses();
        return new HostEndpointAddresses
        {
            Production = Read("ELTADOR_ENDPOINT_PRODUCTION") ?? defaults.Production,
            Sandbox = Read("ELTADOR_ENDPOINT_SANDBOX") ?? defaults.Sandbox,
            Local = Read("ELTADOR_ENDPOINT_LOCAL") ?? defaults.Local,
        };

        static Uri? Read(string name)
            => Environment.GetEnvironmentVariable(name) is { Length: > 0 } text && Uri.TryCreate(text, UriKind.Absolute, out var uri) ? uri : null;
    }
}

/// <summary>
/// Holds the live endpoint type, starting from the one stored in the project settings. Switching
/// it changes <see cref="CurrentAddress"/> and tells the listeners; storing the choice is the caller's job.
/// </summary>
public sealed class HostWebServiceEndpoints : IWebServiceEndpoints
{
    private readonly object _sync = new();
    private PluginEndpointType _current;

    public HostWebServiceEndpoints(HostEndpointAddresses addresses, PluginEndpointType initial)
    {
        Addresses = addresses;
        _current = initial;
    }

    public HostEndpointAddresses Addresses { get; }

    public event EventHandler<Uri>? CurrentAddressChanged;

    public PluginEndpointType CurrentEndpointType
    {
        get { lock (_sync) return _current; }
        set
        {
            lock (_sync)
            {
                if (_current == value)
                {
                    return;
                }

                _current = value;
            }

            CurrentAddressChanged?.Invoke(this, Addresses.Get(value));
        }
    }

    public Uri CurrentAddress => Addresses.Get(CurrentEndpointType);
}
