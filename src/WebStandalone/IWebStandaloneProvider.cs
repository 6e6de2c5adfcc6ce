/*
 * Declares the same upload, listing, deletion and upload event as the online provider, plus
 * package replacement, but as a separate interface that does not inherit it.
 */
using Eltador.WebStandalone.Dto;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Eltador.ViewModels.WebStandalone
{
    public interface IWebStandaloneProvider
    {
        event EventHandler<PackageUploadedEventArgs> PackageUploaded;

        /// <summary>
        /// Takes source and target package Guids and returns package details.
        /// </summary>
        Task<PackageDetails> ReplaceAsync(Guid sourceId, Guid targetId);

        Task<UploadResult> UploadAsync(UploadPackageData data, IProgress<ByteCountProgress> progress, CancellationToken cancellationToken);
        Task<ICollection<UserIdentifiedPackageDetails>> GetAllAsync();
        Task DeleteAsync(Guid packageId, UserIdentity userIdentity);
    }
}
