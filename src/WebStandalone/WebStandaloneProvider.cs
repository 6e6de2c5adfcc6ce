/*
 * Wraps the upload service client for web standalone packages: uploads are stamped with the
 * signed-in account as owner, while listing, deleting and replacing pass straight to the client.
 * After each upload returns, PackageUploaded carries the client's result and the owner, and
 * UploadsMigrationDataProvider drops its cached data when this event fires.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Eltador.Accounts.Services;
using Eltador.WebStandalone;
using Eltador.WebStandalone.Dto;

namespace Eltador.ViewModels.WebStandalone
{
    /// <summary>
    /// Uploads, lists, deletes and replaces the web standalones of the signed-in account through the
    /// upload service client. Uploads are owned by the signed-in account.
    /// </summary>
    public sealed class WebStandaloneProvider : IWebStandaloneProvider
    {
        private readonly IWebStandaloneUploadClient _uploadClient;
        private readonly IChaosAccountManager _accountManager;

        public WebStandaloneProvider(IWebStandaloneUploadClient uploadClient, IChaosAccountManager accountManager)
        {
            _uploadClient = uploadClient;
            _accountManager = accountManager;
        }

        public event EventHandler<PackageUploadedEventArgs> PackageUploaded;

        public async Task<UploadResult> UploadAsync(UploadPackageData data, IProgress<ByteCountProgress> progress, CancellationToken cancellationToken)
        {
            // Resolved before anything is sent, so a caller who is not signed in gets
            // InvalidOperationException and no upload starts.
            var owner = CurrentUser();
            var result = await _uploadClient.UploadAsync(data, owner, progress, cancellationToken).ConfigureAwait(false);
            // Raised only when the client's upload returns; a thrown or cancelled upload skips it.
            // Because of ConfigureAwait(false), handlers may run off the caller's context.
            PackageUploaded?.Invoke(this, new PackageUploadedEventArgs(result, owner));
            return result;
        }

        public async Task<ICollection<UserIdentifiedPackageDetails>> GetAllAsync()
        {
            // A new list, so callers may change the returned collection without changing the
            // client's result.
            return new List<UserIdentifiedPackageDetails>(await _uploadClient.GetAllAsync().ConfigureAwait(false));
        }

        public Task DeleteAsync(Guid packageId, UserIdentity userIdentity)
        {
            return _uploadClient.DeleteAsync(packageId, userIdentity);
        }

        public Task<PackageDetails> ReplaceAsync(Guid sourceId, Guid targetId)
        {
            return _uploadClient.ReplaceAsync(sourceId, targetId);
        }

        /// <summary>
        /// Uploading needs a signed-in account, which owns the upload.
        /// </summary>
        private UserIdentity CurrentUser()
        {
            var account = _accountManager.Account;
            // Both checks are needed: an authenticated state with no account object, or an account
            // in any other state, is rejected.
            if (_accountManager.State != AccountState.Authenticated || account == null)
            {
                throw new InvalidOperationException("Sign in to upload a web standalone.");
            }

            return new UserIdentity(account.Id, account.Email);
        }
    }
}
