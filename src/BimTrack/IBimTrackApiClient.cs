/*
 * Declares the asynchronous client for the BimTrack issue service, and every call accepts an
 * optional cancellation token. Navigation runs from hubs, identified by string ids, to their
 * projects, and a BimTrackProjectId then scopes every issue, comment, status, user and viewpoint
 * call. Issue lists come back as DataPage objects, and later pages are fetched by passing the
 * previous page to GetNextPageAsync. Images travel as raw byte arrays, both for uploads to
 * viewpoints and thumbnails and for downloaded files and viewpoint images.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Eltador.License;
using Eltador.ViewModels.BimTrack.DTOs;

namespace Eltador.ViewModels.BimTrack
{
    public interface IBimTrackApiClient
    {
        /// <summary>
        /// The current user is a BimTrackBcfUser, which is a different type from the per-project
        /// BimTrackProjectUser returned by GetUserAsync and GetUsersAsync.
        /// </summary>
        Task<BimTrackBcfUser> GetCurrentUserAsync(CancellationToken cancellationToken = default);

        Task<BimTrackHub> GetHubAsync(string hubId, CancellationToken cancellationToken = default);
        Task<BimTrackHub[]> GetHubsAsync(CancellationToken cancellationToken = default);

        Task<BimTrackProject> GetProjectAsync(BimTrackProjectId project, CancellationToken cancellationToken = default);
        Task<BimTrackProject[]> GetProjectsAsync(string hubId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Archived and active issues are listed by separate calls. Both return a DataPage, so
        /// reading every issue means following GetNextPageAsync.
        /// </summary>
        Task<DataPage<BimTrackIssue>> GetArchivedIssuesAsync(BimTrackProjectId project, string sortOption, CancellationToken cancellationToken = default);
        Task<DataPage<BimTrackIssue>> GetIssuesAsync(BimTrackProjectId project, string sortOption, CancellationToken cancellationToken = default);
        /// <summary>
        /// Returns one issue with its viewpoints.
        /// </summary>
        Task<BimTrackIssue> GetIssueAsync(BimTrackProjectId project, int issueId, CancellationToken cancellationToken = default);
        Task<BimTrackComment[]> GetIssueCommentsAsync(BimTrackProjectId project, int issueId, CancellationToken cancellationToken = default);
        /// <summary>
        /// Creation returns an IssueCreatedResponse rather than the full BimTrackIssue that the
        /// read calls return.
        /// </summary>
        Task<IssueCreatedResponse> CreateIssueAsync(BimTrackProjectId project, IssueSummaryInput input, CancellationToken cancellationToken = default);
        Task UpdateIssueAsync(BimTrackProjectId project, int issueId, IssueSummaryUpdateInput input, CancellationToken cancellationToken = default);
        Task<BimTrackComment> CreateIssueCommentAsync(BimTrackProjectId project, int issueId, IssueCommentInput input, CancellationToken cancellationToken = default);
        Task ArchiveIssueAsync(BimTrackProjectId projectId, int issueId, CancellationToken cancellationToken = default);
        Task RestoreIssueAsync(BimTrackProjectId projectId, int issueId, int restoreStatusId, CancellationToken cancellationToken = default);
        Task<BimTrackStatus[]> GetStatusesAsync(BimTrackProjectId project, CancellationToken cancellationToken = default);

        Task<BimTrackProjectUser> GetUserAsync(BimTrackProjectId project, int id, CancellationToken cancellationToken = default);
        Task<BimTrackProjectUser[]> GetUsersAsync(BimTrackProjectId project, CancellationToken cancellationToken = default);

        /// <summary>
        /// Downloads from a Uri rather than from project or issue ids.
        /// </summary>
        Task<byte[]> GetFileBytesAsync(Uri url, CancellationToken cancellationToken = default);

        /// <summary>
        /// The image is optional and null by default on both create and update, while the viewpoint
        /// data itself goes in ViewpointInput.
        /// </summary>
        Task<Viewpoint> CreateViewpointAsync(BimTrackProjectId project, int issueId, ViewpointInput input, byte[]? image = null, CancellationToken cancellationToken = default);
        /// <summary>
        /// noRetries comes after the cancellation token, so a caller who sets it must also pass the
        /// token positionally or use named arguments.
        /// </summary>
        Task<byte[]> GetViewpointImageBytesAsync(BimTrackProjectId project, int issueId, int viewpointId, CancellationToken cancellationToken = default, int noRetries = 0);
        Task UpdateViewpointAsync(BimTrackProjectId project, int issueId, int viewpointId, ViewpointInput input, byte[]? image = null, CancellationToken cancellationToken = default);
        Task DeleteViewpointAsync(BimTrackProjectId project, int issueId, int viewpointId, CancellationToken cancellationToken = default);
        /// <summary>
        /// Uploads the issue's preview image as the image of its default viewpoint (a new
        /// viewpoint when it has none) and returns the uploaded image.
        /// </summary>
        Task<Eltador.ViewModels.Collaboration.CollaborationResourceData> UploadThumbnailAsync(BimTrackProjectId project, int issueId, byte[] image, CancellationToken cancellationToken = default);

        /// <summary>
        /// Takes a page and returns the page after it.
        /// </summary>
        Task<DataPage<BimTrackIssue>> GetNextPageAsync(DataPage<BimTrackIssue> page, CancellationToken cancellationToken = default);
    }
}
