// Replacement for the maker's library Eltador.Network: IHttpProvider over a real HttpClient that follows the proxy of IWebProxyProvider.
using System.Net;

namespace Eltador.Network;

public sealed class HttpProvider : IHttpProvider, IDisposable
{
    private readonly IWebProxyProvider? _proxyProvider;
    private readonly object _lock = new();
    private HttpClient _client;

    public HttpProvider() : this(null)
    {
    }

    public HttpProvider(IWebProxyProvider? proxyProvider)
    {
        _proxyProvider = proxyProvider;
        _client = CreateClient();
        if (_proxyProvider != null)
        {
            // A handler's proxy cannot change after creation, so a proxy change builds a new client.
            _proxyProvider.ProxyChanged += OnProxyChanged;
        }
    }

    public async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken = default, TimeSpan? timeout = null)
    {
        HttpClient client;
        lock (_lock)
        {
            client = _client;
        }

        if (timeout is not { } limit)
        {
            return await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }

        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(limit);
        try
        {
            return await client.SendAsync(request, timeoutSource.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException e) when (!cancellationToken.IsCancellationRequested)
        {
            throw new TimeoutException($"The request to '{request.RequestUri}' did not complete within {limit}.", e);
        }
    }

    private HttpClient CreateClient()
    {
        var handler = new HttpClientHandler();
        if (_proxyProvider != null)
        {
            // No proxy from the settings means a direct connection.
            var proxy = _proxyProvider.GetProxy(null);
            handler.UseProxy = proxy != null;
            handler.Proxy = proxy;
        }

        return new HttpClient(handler);
    }

    private void OnProxyChanged(object? sender, EventArgs e)
    {
        HttpClient previous;
        lock (_lock)
        {
            previous = _client;
            _client = CreateClient();
        }

        previous.Dispose();
    }

    public void Dispose()
    {
        if (_proxyProvider != null)
        {
            _proxyProvider.ProxyChanged -= OnProxyChanged;
        }

        lock (_lock)
        {
            _client.Dispose();
        }
    }
}
