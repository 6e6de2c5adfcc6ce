/*
 * Keeps the issue list and the highest assigned id for one CAD document in memory, loaded from and
 * written back to a single embedded data object keyed by IssuesGuid. Loading runs
 * LoadIssuesOverrideAsync and then ProcessPayload, which replaces the list and the id counter and
 * may widen the state set. Saves and deletes change the in-memory list first, then build a batch
 * of embedded data operations (resource blobs plus the whole issue set) and run it through
 * Strategy inside a ModifyScope. While such a scope is open, OnDataChanged does not raise
 * IssueReloadSuggested, so only changes made elsewhere suggest a reload. Resources such as images
 * wait in IssueResourceTracker under a temporary Guid until saved under a fresh one.
 */
using Eltador.Cad;
using Eltador.Cad.Documents;
using Eltador.Cad.EmbeddedData;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Eltador.ViewModels.Collaboration;

/// <summary>
/// Provider for locally embedded issues.
/// </summary>
public class EmbeddedCollaborationIssuesProvider :
    EmbeddedDataProviderBase<EmbeddedIssuesData>,
    IEmbeddedCollaborationIssuesProvider
{
    /// <summary>
    /// Same instance as the issues serializer given to the constructor, used through its resource
    /// interface to turn resource blobs into stored data objects and back.
    /// </summary>
    private readonly IEmbeddedDataSerializer<CollaborationResourceData> _resourceSerializer;
    /// <summary>
    /// Cache of resource data by Guid, holding both resources created but not yet saved and those
    /// read back by LoadResourceAsync.
    /// </summary>
    private readonly IssueResourceTracker _resourceTracker;

    /// <summary>
    /// Set by the explicit CreateResetPointAsync and consumed by the parameterless
    /// RestoreDataFromResetPointAsync.
    /// </summary>
    private IEmbeddedDataResetPointToken _resetPointToken;
    private List<CollaborationIssue> _issues;

    /// <summary>
    /// SaveIssueAsync pre-increments this, so with 7 stored the next new issue gets 8, and deleting
    /// issue 8 does not lower it, so the following issue gets 9.
    /// </summary>
    private int _maxId;
    /// <summary>
    /// Count of open ModifyScopes, changed with Interlocked so overlapping async saves can nest
    /// scopes.
    /// </summary>
    private int _modifyDepth;

    /// <summary>
    /// Identifier of the one embedded data object that holds the complete issue set.
    /// </summary>
    protected static readonly Guid IssuesGuid = new("{24FE920A-D560-4324-810A-C3DFF3315AAE}");

    protected int ModifyDepth => _modifyDepth;

    public CollaborationIssuesSource Source =>
        CollaborationIssuesSource.Embedded;

    /// <summary>
    /// ProcessPayload replaces this with the loaded states when the document holds more of them.
    /// </summary>
    public IReadOnlyCollection<CollaborationIssueState> IssueStates { get; protected set; } =
        CollaborationIssueState.EltadorStates;

    public bool SupportsCancellation => false;

    public event EventHandler<EventArgs> IssueReloadSuggested;

    public EmbeddedCollaborationIssuesProvider(
        ICadDocument document,
        CollaborationIssuesSerializer issuesSerializer,
        ILogger logger,
        ICadEmbeddedDataObjects strategy
    ) : base(document, issuesSerializer, logger, strategy)
    {
        _resourceSerializer = issuesSerializer;
        _resourceTracker = new IssueResourceTracker();
        _issues = [];
    }

    /// <summary>
    /// We do not currently support any modifications to an issue from a template.
    /// </summary>
    public ICollaborationIssue CreateIssue(ICollaborationIssue template)
    {
        var issue = new CollaborationIssue(
            template.Id,
            template.ExternalGuid,
            template.Author,
            template.CreationDate,
            template
        );

        // Falls back to New when the copy carries no state.
        issue.State ??= CollaborationIssueState.New;

        return issue;
    }

    public void ApplyProjectDefaults(ICollaborationIssue issue)
    {
        // not used for embedded/local issues
    }

    public async Task<ICollaborationSnapshotData> LoadIssuesAsync(
        CollaborationIssuesScope issuesScope = CollaborationIssuesScope.Default,
        ICollaborationIssuesSortOption sortOption = default,
        CancellationToken cancellationToken = default
    )
    {
        // ProcessPayload runs before returning, so the in-memory list and counter match the
        // snapshot handed to the caller.
        var data = await LoadIssuesOverrideAsync();
        ProcessPayload(data);

        return data;
    }

    /// <summary>
    /// When nothing is stored, the result has null Issues, MaxId 0 and the current IssueStates.
    /// </summary>
    protected virtual Task<EmbeddedIssuesData> LoadIssuesOverrideAsync() =>
        Task.Run(() => TryGetPayload(IssuesGuid, out var data)
            ? data.Payload
            : new EmbeddedIssuesData((ObservableCollection<ICollaborationIssue>)null, IssueStates)
        );

    private void ProcessPayload(EmbeddedIssuesData data)
    {
        // Every stored issue must be a CollaborationIssue for this cast; null Issues gives an
        // empty list.
        _issues = data.Issues?.Cast<CollaborationIssue>().ToList() ?? [];
        _maxId = data.MaxId;

        // The state set only grows: 8 loaded states against 6 current replaces them, 6 against 8
        // keeps the current ones.
        if (data.States.Count > IssueStates.Count)
        {
            IssueStates = data.States;
        }
    }

    protected override void OnDataChanged(StoredDataObjectsModifications updates)
    {
        // Writes made inside a ModifyScope are already reflected in _issues, so only outside
        // changes to the issues object suggest a reload.
        if (
            ModifyDepth == 0 &&
            updates.Modified.Concat(updates.Added).Concat(updates.Removed).Contains(IssuesGuid)
        )
        {
            OnIssuesReloadSuggested();
        }

        base.OnDataChanged(updates);
    }

    /// <summary>
    /// Invoke notification event.
    /// Override to extend scope of event.
    /// </summary>
    protected virtual void OnIssuesReloadSuggested()
    {
        IssueReloadSuggested?.Invoke(this, EventArgs.Empty);
    }

    public async Task<ICollaborationIssue> SaveIssueAsync(
        CollaborationIssueSaveArgs args,
        CancellationToken cancellationToken = default
    )
    {
        // Everything is collected so resource writes, resource deletes and the issue set write run
        // in one ExecuteOperationsAsync call.
        var operations = new List<CadEmbeddedDataOperation>();
        var issue = (CollaborationIssue)args.Issue;

        if (issue.IsNewIssue())
        {
            // A new issue is rebuilt with the next id and the current time as its creation date.
            issue = new CollaborationIssue(
                ++_maxId,
                issue.ExternalGuid,
                issue.Author,
                DateTimeOffset.Now,
                issue
            );

            // The image is held in the tracker under a temporary Guid; it is saved under a fresh
            // Guid and the issue is pointed at that.
            if (issue.Image != default)
            {
                operations.Add(await GetSaveResourceOperationAsync(
                    _resourceTracker[issue.Image],
                    out var finalGuid));

                issue.Image = finalGuid;
            }

            _issues.Add(issue);
        }
        else
        {
            // The stored copy is needed to compare old and new resource Guids before it is
            // replaced.
            var index = _issues.FindIndex(x => x.Id == issue.Id);

            var platformIssue = _issues[index];

            // Each tuple gives a setter and the old and new Guid of one resource; the setter
            // receives the Guid that UpdateResourceAsync settles on.
            foreach (var (setProperty, oldValue, newValue) in issue
                .GetResourceUpdateMethods(platformIssue))
            {
                setProperty(await UpdateResourceAsync(oldValue, newValue));
            }

            _issues[index] = issue;
            issue.Touch();
        }

        // A comment is appended only when it is not blank.
        if (!string.IsNullOrWhiteSpace(args.Comment))
        {
            await issue.Comments.AppendAsync(new CollaborationIssueComment(
                Guid.NewGuid(),
                args.Username,
                DateTimeOffset.Now,
                args.Comment
            ));
        }

        // Added after the resource operations; it serializes the whole _issues list and _maxId, so
        // the list must already hold the saved issue.
        operations.Add(GetSaveIssueOperation(issue));

        using (new ModifyScope(this))
        {
            await Strategy.ExecuteOperationsAsync(Document, [..operations]);
        }

        return issue;

        // Unchanged Guids pass through; a non-default old Guid is deleted; a default new Guid
        // means the resource was removed; otherwise tracker[new] is saved. Example: old A, new B
        // deletes A, saves B's data as C and returns C.
        async Task<Guid> UpdateResourceAsync(Guid oldValue, Guid newValue)
        {
            if (oldValue == newValue)
            {
                return newValue;
            }

            if (oldValue != default)
            {
                operations.Add(new DeleteEmbeddedDataOperation
                {
                    Identifier = new DataObjectIdentifier(oldValue, string.Empty)
                });
            }

            if (newValue == default)
            {
                return newValue;
            }

            operations.Add(await GetSaveResourceOperationAsync(
                _resourceTracker[newValue],
                out var finalGuid));

            return finalGuid;
        }
    }

    /// <summary>
    /// Writes the entire current list, not only the issue passed in.
    /// </summary>
    protected virtual CadEmbeddedDataOperation GetSaveIssueOperation(ICollaborationIssue issue) =>
        GetSetOperation(
            new DataObjectIdentifier(IssuesGuid, string.Empty),
            new EmbeddedData<EmbeddedIssuesData>("EmbeddedIssuesData", new EmbeddedIssuesData(
                _issues,
                _maxId,
                IssueStates
            ))
        );

    public async Task<bool> DeleteIssueAsync(
        ICollaborationIssue issue,
        CancellationToken cancellationToken = default
    )
    {
        // The tracker drops the issue's cached resources before their stored objects are deleted.
        ClearIssueResources(issue);

        var operations = issue
            .GetResourceGuids()
            .Select(id => new DeleteEmbeddedDataOperation
            {
                Identifier = new DataObjectIdentifier(id, string.Empty)
            })
            .Cast<CadEmbeddedDataOperation>()
            .ToList();

        // Removing first means the rewritten issue set no longer contains the issue.
        var index = _issues.FindIndex(x => x.Id == issue.Id);
        _issues.RemoveAt(index);

        operations.Add(GetDeleteIssueOperation(issue));

        using (new ModifyScope(this))
        {
            await Strategy.ExecuteOperationsAsync(Document, [..operations]);
        }

        return true;
    }

    /// <summary>
    /// Default behaviour: simple save. Override to store metadata with issue.
    /// </summary>
    protected virtual CadEmbeddedDataOperation GetDeleteIssueOperation(
        ICollaborationIssue issue
    ) => GetSaveIssueOperation(issue);

    public Task<IArchivableCollaborationIssue> ArchiveIssueAsync(
        IArchivableCollaborationIssue issue,
        CancellationToken cancellationToken = default
    ) =>
        // Embedded issues are not archivable
        throw new NotSupportedException();

    public Task<IArchivableCollaborationIssue> RestoreIssueAsync(
        IArchivableCollaborationIssue issue,
        CollaborationIssueState restoreState,
        CancellationToken cancellationToken = default
    ) =>
        // Embedded issues are not archivable
        throw new NotSupportedException();

    /// <summary>
    /// Save all issues to embedded user data, overwriting previous values.
    /// </summary>
    public async Task SaveAllIssuesAsync(EmbeddedIssuesData data)
    {
        // The scope covers both the write and ProcessPayload, so the change it causes suggests no
        // reload.
        using var _ = new ModifyScope(this);

        await SaveAllIssuesOverrideAsync(data);
        ProcessPayload(data);
    }

    protected virtual Task SaveAllIssuesOverrideAsync(EmbeddedIssuesData data) =>
        SetAsync(IssuesGuid, new EmbeddedData<EmbeddedIssuesData>("EmbeddedIssuesData", data));

    /// <summary>
    /// Clear all issues of the Document.
    /// </summary>
    public async Task<bool> TryClearAllIssuesAsync()
    {
        // After the reset, the list is emptied and the counter zeroed, so the next new issue gets
        // id 1.
        await Strategy.ExecuteOperationsAsync(Document, [
            new ResetEmbeddedDataOperation()
        ]);

        _issues = [];
        _maxId = 0;

        return true;
    }

    public Guid CreateResource(CollaborationResourceData data)
    {
        return _resourceTracker.CreateResource(data);
    }

    public void ClearIssueResources(ICollaborationIssue issue)
    {
        _resourceTracker.ClearIssueResources(issue);
    }

    public Task<CollaborationResourceData> LoadResourceAsync(
        Guid guid,
        CancellationToken cancellationToken = default
    )
    {
        return Task.Run(() =>
        {
            // Cache first; on a miss the stored object is deserialized and cached, and if none is
            // stored the default value is returned.
            if (!_resourceTracker.TryGetValue(guid, out var resource))
            {
                var dataObject = Strategy.GetStoredData(
                    Document,
                    new DataObjectIdentifier(guid, string.Empty));

                if (dataObject != null)
                {
                    resource = _resourceSerializer
                        .Deserialize(dataObject.Data)
                        .Payload;

                    _resourceTracker[guid] = resource;
                }
            }

            return resource;
        });
    }

    Task<CollaborationResourceData> ICollaborationIssuesProvider.LoadPreviewResourceAsync(
        Guid guid,
        CancellationToken cancellationToken
    ) => LoadResourceAsync(guid, cancellationToken);

    /// <summary>
    /// The Guid is made synchronously and handed back through out, since an async method cannot
    /// have out parameters and a lambda cannot capture one; the copy localGuid is what the
    /// background serialization uses.
    /// </summary>
    protected Task<SetEmbeddedDataOperation> GetSaveResourceOperationAsync(
        CollaborationResourceData data,
        out Guid guid
    )
    {
        var localGuid = guid = Guid.NewGuid();

        return Task.Run(() =>
        {
            var serializedData = _resourceSerializer
                .Serialize(new EmbeddedData<CollaborationResourceData>(data.Name, data));

            var dataObject = new DataObject(
                new DataObjectIdentifier(localGuid, string.Empty),
                serializedData);

            return new SetEmbeddedDataOperation { DataObject = dataObject };
        });
    }

    public Task SaveResourceAsync(CollaborationResourceData data, out Guid guid)
    {
        // Same out-parameter limit as above, so the awaiting work sits in a local async function.
        var operations = GetSaveResourceOperationAsync(data, out guid);

        return ExecuteSaveAsync();

        async Task ExecuteSaveAsync()
        {
            using (new ModifyScope(this))
            {
                await Strategy.ExecuteOperationsAsync(Document, [await operations]);
            }
        }
    }

    /// <summary>
    /// Stores the base class's token for the parameterless restore below.
    /// </summary>
    Task ICollaborationIssuesProvider.CreateResetPointAsync() => Task.Run(async () =>
        _resetPointToken = await CreateResetPointAsync()
    );

    public Task<bool> RestoreDataFromResetPointAsync() =>
        RestoreDataFromResetPointAsync(_resetPointToken);

    public bool CanDeleteIssue(ICollaborationIssue issue) => true;

    public bool CanArchiveIssue(IArchivableCollaborationIssue issue) => false;

    public bool CanRestoreIssue(IArchivableCollaborationIssue issue) => false;

    /// <summary>
    /// Raises _modifyDepth on construction and lowers it on Dispose, so it is meant for a using
    /// block around the provider's own writes.
    /// </summary>
    private class ModifyScope : IDisposable
    {
        private readonly EmbeddedCollaborationIssuesProvider _owner;

        public ModifyScope(EmbeddedCollaborationIssuesProvider owner)
        {
            _owner = owner;
            Interlocked.Increment(ref _owner._modifyDepth);
        }

        public void Dispose()
        {
            Interlocked.Decrement(ref _owner._modifyDepth);
        }
    }
}
