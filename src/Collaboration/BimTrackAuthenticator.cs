/*
 * Implements ICollaborationAuthenticator by handing login and logout to the OAuth provider and
 * using the API client only to read the signed-in user's name. No authentication state is stored
 * here. IsAuthenticated re-reads the provider's token info on each access, so AuthenticateAsync
 * reports success by checking it after LoginAsync returns.
 */
using Eltador.UserAccounts;
using Eltador.ViewModels.BimTrack;

namespace Eltador.ViewModels.Collaboration;

public class BimTrackAuthenticator : ICollaborationAuthenticator
{
    private readonly BimTrackOAuthProvider _oAuthProvider;
    private readonly IBimTrackApiClient _apiClient;
    private readonly ILogger _logger;

    public BimTrackAuthenticator(BimTrackOAuthProvider oAuthProvider, IBimTrackApiClient apiClient, ILogger logger)
    {
        _oAuthProvider = oAuthProvider;
        _apiClient = apiClient;
        _logger = logger;
    }

    /// <summary>
    /// True only when token info exists and Validate returns true; a null AccessTokenInfo gives
    /// null == true, which is false.
    /// </summary>
    public bool IsAuthenticated => _oAuthProvider.AccessTokenInfo?.Validate() == true;

    public async Task<bool> AuthenticateAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await _oAuthProvider.LoginAsync(cancellationToken);
        }
        catch (Exception e)
        {
            // Logs the exception, then rethrows it with its original stack, so callers still see
            // the failure, cancellation included.
            _logger.LogException(e);
            throw;
        }

        return IsAuthenticated;
    }

    public async Task<string?> GetAuthenticatedPartyAsync()
    {
        try
        {
            var currentUser = await _apiClient.GetCurrentUserAsync();
            return currentUser.Name;
        }
        catch
        {
            // Any exception from the user lookup is swallowed and turned into null, so callers
            // must treat null as no known party.
            return null;
        }
    }

    public void RetractAuthentication()
    {
        _oAuthProvider.Logout();
    }
}
