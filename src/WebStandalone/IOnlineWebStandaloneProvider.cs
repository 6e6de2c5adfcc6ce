/*
 * Manages standalone packages online: upload with byte-count progress and cancellation, listing of
 * user-identified packages, and deletion by package Guid and user identity; an event announces
 * uploaded packages.
 */
using Eltador.WebStandalone.Dto;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Eltador.ViewModels.WebStandalone
{
    public interface IOnlineWebStandaloneProvider
    {
        event EventHandler<PackageUploadedEventArgs> PackageUploaded;

        Task<UploadResult> UploadAsync(UploadPackageData data, IProgress<ByteCountProgress> progress, CancellationToken cancellationToken);
        Task<ICollection<UserIdentifiedPackageDetails>> GetAllAsync();
        Task DeleteAsync(Guid packageId, UserIdentity userIdentity);
    }
}
