/*
 * Stands in as an issues provider that keeps only its document and source: every load, save,
 * delete, archive, restore, resource and reset-point member throws NotSupportedException, the
 * three Can queries return false and SupportsCancellation is false. The Task-returning members are
 * not async, so the exception is thrown synchronously at the call rather than stored in a faulted
 * task, and a caller sees it before anything is awaited. The reload-suggested event accepts
 * handlers but never raises anything.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Eltador.Cad.Documents;

namespace Eltador.ViewModels.Collaboration;

/// <summary>
/// Implements a fallback instance of <see cref="ICollaborationIssuesProvider"/> that throws a <see cref="NotSupportedException"/> for every invocation.
/// </summary>
public class FallbackCollaborationIssuesProvider : ICollaborationIssuesProvider
{
    /// <summary>
    /// Initializes a new <see cref="FallbackCollaborationIssuesProvider"/>.
    /// </summary>
    /// <param name="document">The associated <see cref="ICadDocument"/>.</param>
    /// <param name="source">The associated <see cref="CollaborationIssuesSource"/>.</param>
    public FallbackCollaborationIssuesProvider(ICadDocument document, CollaborationIssuesSource source)
    {
        // Document and Source are the only state kept and stay readable although every issue
        // operation throws.
        Document = document;
        // Source is returned unchanged by the Source property; neither value is checked for null
        // here.
        Source = source;
    }

    /// <summary>
    /// Implemented explicitly, so the event is reachable only through an
    /// ICollaborationIssuesProvider reference; with empty accessors nothing is stored and no reload
    /// is ever suggested.
    /// </summary>
    event EventHandler<EventArgs> ICollaborationIssuesProvider.IssueReloadSuggested
    {
        // Handlers are dropped rather than stored, so subscribing keeps no reference to the
        // subscriber.
        add { }
        // Removing is a no-op that matches add, so unsubscribing a handler that was never stored
        // cannot fail.
        remove { }
    }

    /// <inheritdoc/>
    public ICadDocument Document { get; }

    /// <inheritdoc/>
    public CollaborationIssuesSource Source { get; }

    /// <inheritdoc/>
    public bool SupportsCancellation => false;

    /// <inheritdoc/>
    public Task<ICollaborationSnapshotData> LoadIssuesAsync(CollaborationIssuesScope issuesScope = CollaborationIssuesScope.Default, ICollaborationIssuesSortOption sortOption = null,
        CancellationToken cancellationToken = default)
        => throw new NotSupportedException();

    /// <inheritdoc/>
    public Task<ICollaborationIssue> SaveIssueAsync(CollaborationIssueSaveArgs args, CancellationToken cancellationToken = default)
        => throw new NotSupportedException();

    /// <inheritdoc/>
    public Task<bool> DeleteIssueAsync(ICollaborationIssue issue, CancellationToken cancellationToken = default)
        => throw new NotSupportedException();

    /// <inheritdoc/>
    public Task<IArchivableCollaborationIssue> ArchiveIssueAsync(IArchivableCollaborationIssue issue, CancellationToken cancellationToken = default)
        => throw new NotSupportedException();

    /// <inheritdoc/>
    public Task<bool> TryClearAllIssuesAsync() => throw new NotSupportedException();

    /// <inheritdoc/>
    public Task<CollaborationResourceData> LoadResourceAsync(Guid guid, CancellationToken cancellationToken = default)
        => throw new NotSupportedException();

    /// <inheritdoc/>
    public Task<CollaborationResourceData> LoadPreviewResourceAsync(Guid guid, CancellationToken cancellationToken = default)
        => throw new NotSupportedException();

    /// <inheritdoc/>
    public Task CreateResetPointAsync() => throw new NotSupportedException();

    /// <inheritdoc/>
    public Task<bool> RestoreDataFromResetPointAsync() => throw new NotSupportedException();

    /// <inheritdoc/>
    public ICollaborationIssue CreateIssue(ICollaborationIssue template) => throw new NotSupportedException();

    /// <inheritdoc/>
    public Guid CreateResource(CollaborationResourceData data) => throw new NotSupportedException();

    /// <inheritdoc/>
    public void ClearIssueResources(ICollaborationIssue issue) => throw new NotSupportedException();

    /// <inheritdoc/>
    public void ApplyProjectDefaults(ICollaborationIssue issue) => throw new NotSupportedException();

    /// <inheritdoc/>
    public bool CanDeleteIssue(ICollaborationIssue issue) => false;

    /// <inheritdoc/>
    public bool CanArchiveIssue(IArchivableCollaborationIssue issue) => false;

    /// <inheritdoc/>
    public bool CanRestoreIssue(IArchivableCollaborationIssue issue) => false;

    /// <inheritdoc/>
    public Task<IArchivableCollaborationIssue> RestoreIssueAsync(IArchivableCollaborationIssue issue, CollaborationIssueState restoreState, CancellationToken cancellationToken = default)
        => throw new NotSupportedException();
}
