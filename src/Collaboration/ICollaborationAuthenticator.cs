using System.Threading;
using System.Threading.Tasks;

namespace Eltador.ViewModels.Collaboration;

/// <summary>
///     Authenticator interface needed for all collaboration sources supporting it.
/// </summary>
public interface ICollaborationAuthenticator
{
    /// <summary>
    ///     Gets whether the client is currently authenticated.
    /// </summary>
    bool IsAuthenticated { get; }

    /// <summary>
    ///     Starts the authentication process providing embedded browser of source's built-in website.
    /// </summary>
    /// <param name="cancellationToken">The token to cancel the operation with.</param>
    Task<bool> AuthenticateAsync(CancellationToken cancellationToken = default);

    /// <summary>
    ///     Gets the party the client is authenticated as.
    /// </summary>
    Task<string> GetAuthenticatedPartyAsync();

    /// <summary>
    ///     Retracts the current authentication.
    /// </summary>
    void RetractAuthentication();
}
