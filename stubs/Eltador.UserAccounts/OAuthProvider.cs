// Stand-in for the maker's sign-in library Eltador.UserAccounts: OAuth providers and their token cache. Plain sign-in: a login asks the token endpoint for a token (client-credentials grant) instead of opening a browser; the Chaos account providers sign in locally without any network or password check.
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;
using Eltador.Network;
using Newtonsoft.Json.Linq;

namespace Eltador.UserAccounts;

/// <summary>An access token and its expiry in local time.</summary>
public readonly record struct AccessTokenInfo(string AccessToken, DateTime ExpiresAt)
{
    /// <summary>True when a token is present and has not expired.</summary>
    public bool Validate() => !string.IsNullOrEmpty(AccessToken) && ExpiresAt > DateTime.Now;
}

/// <summary>The result of a login.</summary>
public sealed record OAuthTokenInfo(string AccessToken, DateTime ExpiresAt, IReadOnlyList<string> Scopes)
{
    public AccessTokenInfo ToAccessTokenInfo() => new(AccessToken, ExpiresAt);
}

/// <summary>Keeps the tokens of each authentication target for the lifetime of the process.</summary>
public class OAuthTokenCache
{
    private readonly Dictionary<string, OAuthTokenInfo> _tokens = new(StringComparer.Ordinal);
    private readonly object _lock = new();

    public OAuthTokenInfo? Get(string authenticationTarget)
    {
        lock (_lock)
            return _tokens.TryGetValue(authenticationTarget, out var token) ? token : null;
    }

    public void Set(string authenticationTarget, OAuthTokenInfo token)
    {
        lock (_lock)
            _tokens[authenticationTarget] = token;
    }

    public bool Remove(string authenticationTarget)
    {
        lock (_lock)
            return _tokens.Remove(authenticationTarget);
    }
}

/// <summary>
/// An OAuth client. <see cref="LoginAsync(IEnumerable{string}, CancellationToken)"/> builds the
/// authorize page address (passed through <see cref="ModifyWebPageUrl"/>) and requests a token
/// from the token endpoint with the client credentials and the scopes.
/// </summary>
public abstract class OAuthProvider
{
    private readonly IHttpProvider _httpProvider;
    private readonly OAuthTokenCache _tokenCache;
    private readonly string _authenticationTarget;
    private readonly string _authorizeUri;
    private readonly string _tokenUri;
    private readonly string _clientId;
    private readonly string _clientSecret;
    private readonly string _redirectUri;
    protected readonly ILogger Logger;

    protected OAuthProvider(
        IHttpProvider httpProvider,
        OAuthTokenCache tokenCache,
        string authenticationTarget,
        string authorizeUri,
        string tokenUri,
        string clientId,
        string clientSecret,
        string redirectUri,
        ILogger logger)
    {
        _httpProvider = httpProvider;
        _tokenCache = tokenCache;
        _authenticationTarget = authenticationTarget;
        _authorizeUri = authorizeUri;
        _tokenUri = tokenUri;
        _clientId = clientId;
        _clientSecret = clientSecret;
        _redirectUri = redirectUri;
        Logger = logger;
    }

    /// <summary>Raised after a login or a logout.</summary>
    public event EventHandler? AuthenticationChanged;

    /// <summary>The current token, or null when signed out.</summary>
    public AccessTokenInfo? AccessTokenInfo => _tokenCache.Get(_authenticationTarget)?.ToAccessTokenInfo();

    /// <summary>The address the sign-in page returns to.</summary>
    public static string GetLocalRedirectUri() => "http://localhost/oauth/callback";

    /// <summary>Lets a provider rewrite the authorize page address before it is shown.</summary>
    protected virtual string ModifyWebPageUrl(string url) => url;

    public virtual async Task<OAuthTokenInfo> LoginAsync(IEnumerable<string> scopes, CancellationToken cancellationToken = default)
    {
        var scopeList = scopes.ToList();
        var scope = string.Join(" ", scopeList);
        var authorizeUrl = ModifyWebPageUrl(
            $"{_authorizeUri}?client_id={Uri.EscapeDataString(_clientId)}&response_type=code&scope={Uri.EscapeDataString(scope)}&redirect_uri={Uri.EscapeDataString(_redirectUri)}");
        Logger.LogInformation("Signing in to {Target} (sign-in page {Url})", _authenticationTarget, authorizeUrl);

        var request = new HttpRequestMessage(HttpMethod.Post, _tokenUri)
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "client_credentials",
                ["client_id"] = _clientId,
                ["client_secret"] = _clientSecret,
                ["scope"] = scope,
                ["redirect_uri"] = _redirectUri,
            })
        };
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        using var response = await _httpProvider.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new System.Security.Authentication.AuthenticationException($"Sign-in to {_authenticationTarget} failed ({(int)response.StatusCode}): {body}");
        }

        var json = JObject.Parse(body);
        var accessToken = (string?)json["access_token"]
            ?? throw new System.Security.Authentication.AuthenticationException("The token response holds no access_token.");
        var expiresIn = (double?)json["expires_in"] ?? 3600;
        var token = new OAuthTokenInfo(accessToken, DateTime.Now.AddSeconds(expiresIn), scopeList);
        SetToken(token);
        return token;
    }

    /// <summary>The current token when it is still valid, else null.</summary>
    public Task<OAuthTokenInfo?> GetSafeAccessTokenAsync()
    {
        var token = _tokenCache.Get(_authenticationTarget);
        return Task.FromResult(token != null && token.ToAccessTokenInfo().Validate() ? token : null);
    }

    public void Logout()
    {
        if (_tokenCache.Remove(_authenticationTarget))
        {
            AuthenticationChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    protected void SetToken(OAuthTokenInfo token)
    {
        _tokenCache.Set(_authenticationTarget, token);
        AuthenticationChanged?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>The identity the Chaos sign-in stand-ins sign in as.</summary>
public sealed class SignInIdentity
{
    public string Id { get; init; } = Environment.UserName;
    public string FirstName { get; init; } = Environment.UserName;
    public string LastName { get; init; } = string.Empty;
    public string Email { get; init; } = Environment.UserName + "@localhost";
}

/// <summary>The Chaos account sign-in: signs in locally as <see cref="SignInIdentity"/>, with no network or password check.</summary>
public class ChaosOAuthProvider : OAuthProvider
{
    private static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(8);
    private readonly SignInIdentity _identity;

    public ChaosOAuthProvider(string environmentName, IHttpProvider httpProvider, OAuthTokenCache tokenCache, SignInIdentity identity, ILogger logger)
        : base(httpProvider, tokenCache, "Chaos" + environmentName, string.Empty, string.Empty, string.Empty, string.Empty, GetLocalRedirectUri(), logger)
    {
        _identity = identity;
    }

    public Task<OAuthTokenInfo> LoginAsync(CancellationToken cancellationToken = default)
        => LoginAsync(Array.Empty<string>(), cancellationToken);

    public override Task<OAuthTokenInfo> LoginAsync(IEnumerable<string> scopes, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var token = new OAuthTokenInfo(Convert.ToBase64String(Guid.NewGuid().ToByteArray()), DateTime.Now + TokenLifetime, scopes.ToList());
        SetToken(token);
        return Task.FromResult(token);
    }

    /// <summary>The signed-in user's display name and e-mail address.</summary>
    public Task<(string UserName, string EmailAddress)> GetUserInfoAsync(OAuthTokenInfo token, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!token.ToAccessTokenInfo().Validate())
        {
            throw new System.Security.Authentication.AuthenticationException("The token has expired.");
        }

        return Task.FromResult(((_identity.FirstName + " " + _identity.LastName).Trim(), _identity.Email));
    }
}

/// <summary>The Chaos sign-in of the production and the sandbox web services.</summary>
public sealed class ChaosOAuthProviders
{
    public ChaosOAuthProviders(IHttpProvider httpProvider, OAuthTokenCache tokenCache, SignInIdentity identity, ILogger logger)
    {
        Production = new ChaosOAuthProvider("Production", httpProvider, tokenCache, identity, logger);
        Sandbox = new ChaosOAuthProvider("Sandbox", httpProvider, tokenCache, identity, logger);
    }

    public ChaosOAuthProvider Production { get; }

    public ChaosOAuthProvider Sandbox { get; }
}
