/*
 * Stores resource data as an image under the returned Guid, then loads it by that key as a
 * SkiaSharp thumbnail or full bitmap.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;

namespace Eltador.ViewModels.Collaboration;

public interface ICollaborationImageProvider
{
    ICollaborationIssuesProvider IssuesProvider { get; }

    Guid CreateImage(CollaborationResourceData data);
    Task<SKBitmap> GetThumbnailAsync(Guid guid, CancellationToken cancellationToken = default);
    Task<SKBitmap> GetImageAsync(Guid guid, CancellationToken cancellationToken = default);
}
