// Replacement for the maker's library Eltador.Network: sends HTTP requests.
namespace Eltador.Network;

public interface IHttpProvider
{
    /// <param name="timeout">Time allowed for the whole request; null keeps the client's default.</param>
    Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken = default, TimeSpan? timeout = null);
}

public static class HttpProviderExtensions
{
    public static Task<HttpResponseMessage> GetAsync(this IHttpProvider provider, Uri uri, CancellationToken cancellationToken = default, TimeSpan? timeout = null) =>
        provider.SendAsync(new HttpRequestMessage(HttpMethod.Get, uri), cancellationToken, timeout);

    public static async Task<byte[]> GetByteArrayAsync(this IHttpProvider provider, Uri uri, CancellationToken cancellationToken = default)
    {
        using var response = await provider.GetAsync(uri, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
    }
}
