/*
 * Sends authenticated API requests through one HttpClient that is rebuilt whenever the proxy
 * changes. Each SendAsync call first rejects a failed client build or a missing or expired OAuth
 * token. It then asks RegisterRequest for a delay that keeps traffic to eight requests in any
 * one-second window. Finally it adds the bearer header and sends.
 */
using Eltador.Network;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;

namespace Eltador.ViewModels.BimTrack;

public sealed class BimTrackHttpProvider : IDisposable, IHttpProvider
    {
        private readonly IWebProxyProvider _proxyProvider;
        private readonly BimTrackOAuthProvider _oauthProvider;

        /// <summary>
        /// GenerateClient sets exactly one of these two fields: the working client, or the error
        /// that SendAsync rethrows on every call until a later proxy change builds a client
        /// successfully.
        /// </summary>
        private HttpClient? _client;
        private Exception? _clientError;

        private readonly Queue<DateTimeOffset> _requestHistory;
        private const int MaxRequestsPerSecond = 8;

        public BimTrackHttpProvider(IWebProxyProvider proxyProvider, BimTrackOAuthProvider oauthProvider)
        {
            _proxyProvider = proxyProvider;
            _oauthProvider = oauthProvider;

            _requestHistory = new Queue<DateTimeOffset>();

            _proxyProvider.ProxyChanged += (_, _) => GenerateClient();
            GenerateClient();
        }

        /// <summary>
        /// Confusingly, <see cref="HttpClient"/> keeps track of a <see cref="HttpMessageHandler"/>,
        /// which contains connection pool settings and proxy settings. These cannot be changed,
        /// so it is necessary to create a whole new <see cref="HttpClient"/> when settings change.
        /// </summary>
        private void GenerateClient()
        {
            _clientError = null;
            var previousClient = _client;
            try
            {
                var client = new HttpClient(new HttpClientHandler
                {
                    Proxy = _proxyProvider.GetProxy(null),
                });
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                _client = client;
            }
            catch (Exception e)
            {
                _clientError = new InvalidOperationException("HTTP client could not be created with the current proxy settings.", e);
                _client = null;
            }
            finally
            {
                // The previous client is disposed even when building the new one fails, which
                // leaves _client null and _clientError set.
                previousClient?.Dispose();
            }
        }

        public async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken = default)
        {
            if (_clientError != null) throw _clientError;
            if (!_oauthProvider.AccessTokenInfo.HasValue)
            {
                throw new AuthenticationException("Cannot make a request without an OAuth access token.");
            }
            var accessToken = _oauthProvider.AccessTokenInfo.Value;
            if (accessToken.ExpiresAt < DateTime.Now)
            {
                throw new AuthenticationException("Cannot make a request with an expired OAuth access token.");
            }

            var delay = RegisterRequest();
            if (delay.HasValue)
            {
                await Task.Delay(delay.Value).ConfigureAwait(false);
            }

            // The token is attached to each request rather than set as a default header, so a
            // token refreshed in the OAuth provider is picked up on the next call.
            request.Headers.Add("Authorization", "Bearer " + accessToken.AccessToken);
            return await _client!.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The interface overload ignores timeout and passes on only the cancellation token.
        /// </summary>
        Task<HttpResponseMessage> IHttpProvider.SendAsync(HttpRequestMessage request, CancellationToken cancellationToken, TimeSpan? timeout) => SendAsync(request, cancellationToken);

        /// <summary>
        /// Reserves a send slot and returns how long to wait for it, or null to send immediately.
        /// Example: with eight slots in the last second and the oldest at 10.2 s, the new slot is
        /// 11.2 s, so a call at 10.9 s waits 0.3 s.
        /// </summary>
        private TimeSpan? RegisterRequest()
        {
            DateTimeOffset now = DateTimeOffset.Now;
            lock (_requestHistory)
            {
                // Drop all requests older than one second
                while (_requestHistory.Count > 0 && _requestHistory.Peek() < DateTime.Now.AddSeconds(-1))
                {
                    _requestHistory.Dequeue();
                }
                if (_requestHistory.Count >= MaxRequestsPerSecond)
                {
                    // Queued slots may lie in the future, so the entry MaxRequestsPerSecond places
                    // from the end decides the next slot, and bursts are spread over successive
                    // seconds.
                    now = _requestHistory.ElementAt(_requestHistory.Count - MaxRequestsPerSecond).AddSeconds(1);
                }

                _requestHistory.Enqueue(now);
                TimeSpan delay = now - DateTimeOffset.Now;
                return delay.Ticks > 0 ? delay : null;
            }
        }


        public void Dispose() => _client?.Dispose();
    }
