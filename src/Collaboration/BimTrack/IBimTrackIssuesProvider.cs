/*
 * A BIM Track issue provider that also validates issues and names its hub and project by id and
 * name; hub and project details are fetched asynchronously with optional cancellation.
 */
using System.Threading;
using System.Threading.Tasks;
using Eltador.ViewModels.BimTrack;
using Eltador.ViewModels.BimTrack.DTOs;
using Eltador.ViewModels.Cosmos;

namespace Eltador.ViewModels.Collaboration.BimTrack;

public interface IBimTrackIssuesProvider : ICollaborationIssuesProvider, ICollaborationIssueValidator
{
    BimTrackProjectId HubAndProjectId { get; }
    string HubName { get; }
    string ProjectName { get; }

    public Task<BimTrackHub> GetHubDataAsync(CancellationToken cancellationToken = default);
    public Task<BimTrackProject> GetProjectDataAsync(CancellationToken cancellationToken = default);
}
