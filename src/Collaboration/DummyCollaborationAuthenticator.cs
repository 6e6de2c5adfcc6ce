/*
 * Acts as the authenticator for issue sources with no external party. It never becomes
 * authenticated, reports no party, and rejects retraction. IsAuthenticated has no setter and is
 * never assigned, so it stays false.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Eltador.ViewModels.Collaboration
{
    /// <summary>
    /// Authenticator that doesn't support authentication.
    /// </summary>
    public class DummyCollaborationAuthenticator : ICollaborationAuthenticator
    {
        /// <inheritdoc />
        public bool IsAuthenticated { get; }

        /// <inheritdoc />
        public Task<bool> AuthenticateAsync(CancellationToken cancellationToken = default)
        {
            // Returns an already completed task, so awaiting callers resume at once with false.
            return Task.FromResult(false);
        }

        /// <inheritdoc />
        public Task<string?> GetAuthenticatedPartyAsync()
        {
            // CollaborationSettingsViewModel turns this null into "..." when it shows the user
            // info.
            return Task.FromResult<string?>(null);
        }

        /// <inheritdoc />
        public void RetractAuthentication()
        {
            // ApplySettings retracts only after checking IsAuthenticated, which is always false
            // here.
            throw new NotSupportedException();
        }
    }
}
