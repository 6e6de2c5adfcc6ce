/*
 * A source-specific store for the collaboration issues of one CAD document. Issues are loaded as a
 * snapshot, created from templates, then saved, deleted, archived and restored asynchronously.
 * Synchronous Can checks pair with the delete, archive and restore operations. Binary resources
 * are created and loaded by Guid, and IssueReloadSuggested lets the provider signal that a reload
 * is advised.
 */
using System;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;
using Eltador.Cad.Documents;

namespace Eltador.ViewModels.Collaboration;

public interface ICollaborationIssuesProvider
{
    ICadDocument Document { get; }
    CollaborationIssuesSource Source { get; }
    bool SupportsCancellation { get; }

    event EventHandler<EventArgs> IssueReloadSuggested;

    ICollaborationIssue CreateIssue(ICollaborationIssue template);
    Guid CreateResource(CollaborationResourceData data);
    void ClearIssueResources(ICollaborationIssue issue);
    void ApplyProjectDefaults(ICollaborationIssue issue);
    /// <summary>
    /// Scope, sort option and cancellation token are all optional, and a null sort option is the
    /// default.
    /// </summary>
    Task<ICollaborationSnapshotData> LoadIssuesAsync(CollaborationIssuesScope issuesScope = CollaborationIssuesScope.Default,
                                                     ICollaborationIssuesSortOption sortOption = null,
                                                     CancellationToken cancellationToken = default);
    Task<ICollaborationIssue> SaveIssueAsync(CollaborationIssueSaveArgs args, CancellationToken cancellationToken = default);
    bool CanDeleteIssue(ICollaborationIssue issue);
    Task<bool> DeleteIssueAsync(ICollaborationIssue issue, CancellationToken cancellationToken = default);
    Task<bool> TryClearAllIssuesAsync();

    bool CanArchiveIssue(IArchivableCollaborationIssue issue);
    Task<IArchivableCollaborationIssue> ArchiveIssueAsync(IArchivableCollaborationIssue issue, CancellationToken cancellationToken = default);
    bool CanRestoreIssue(IArchivableCollaborationIssue issue);
    /// <summary>
    /// restoreState defaults to null, so callers may restore without naming a target state.
    /// </summary>
    Task<IArchivableCollaborationIssue> RestoreIssueAsync(IArchivableCollaborationIssue issue, CollaborationIssueState restoreState = null, CancellationToken cancellationToken = default);

    Task<CollaborationResourceData> LoadResourceAsync(Guid guid, CancellationToken cancellationToken = default);
    Task<CollaborationResourceData> LoadPreviewResourceAsync(Guid guid, CancellationToken cancellationToken = default);

    /// <summary>
    /// Creating a reset point pairs with RestoreDataFromResetPointAsync, which reports its outcome
    /// as a bool.
    /// </summary>
    Task CreateResetPointAsync();
    Task<bool> RestoreDataFromResetPointAsync();
}
