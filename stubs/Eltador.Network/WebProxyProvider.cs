// Replacement for the maker's library Eltador.Network: the web proxy chosen in the user's proxy settings.
using System.ComponentModel;
using System.Net;

namespace Eltador.Network;

public interface IWebProxyProvider
{
    /// <summary>Raised when the proxy settings change.</summary>
    event EventHandler ProxyChanged;

    /// <summary>The proxy to use for <paramref name="destination"/> (any destination when null); null for a direct connection.</summary>
    IWebProxy? GetProxy(Uri? destination);
}

public sealed class WebProxyProvider : IWebProxyProvider, IDisposable
{
    private readonly WebProxySettings _settings;

    public WebProxyProvider(WebProxySettings settings)
    {
        _settings = settings;
        _settings.PropertyChanged += OnSettingsChanged;
    }

    public event EventHandler? ProxyChanged;

    public IWebProxy? GetProxy(Uri? destination)
    {
        if (_settings.UseSystemProxy)
        {
            return HttpClient.DefaultProxy;
        }

        if (string.IsNullOrWhiteSpace(_settings.Url))
        {
            return null;
        }

        var url = _settings.Url.Contains("://", StringComparison.Ordinal) ? _settings.Url : "http://" + _settings.Url;
        var builder = new UriBuilder(url);
        if (_settings.Port > 0)
        {
            builder.Port = _settings.Port;
        }

        var proxy = new WebProxy(builder.Uri);
        if (!string.IsNullOrEmpty(_settings.Username))
        {
            proxy.Credentials = new NetworkCredential(_settings.Username, _settings.Password);
        }

        return proxy;
    }

    private void OnSettingsChanged(object? sender, PropertyChangedEventArgs e) => ProxyChanged?.Invoke(this, EventArgs.Empty);

    public void Dispose() => _settings.PropertyChanged -= OnSettingsChanged;
}
