using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Eltador.Cad.Documents;
using Eltador.Cad.EmbeddedData;

namespace Eltador.ViewModels.Collaboration;

/// <summary>
/// Provides services for loading and saving issues stored individually in a <see cref="ICadDocument"/>.
/// </summary>
public class RevitEmbeddedCollaborationIssuesProvider : EmbeddedCollaborationIssuesProvider
{
    /// <summary>
    /// Fixed identifier of the data object holding the issue states; changing it would orphan
    /// states already saved in documents.
    /// </summary>
    private static readonly Guid IssueStatesID = new("DC5C08DF-A296-4950-8533-7693FBAA7E83");

    private enum ResourceTypes : byte
    {
        Issue = 1,
        Resource = 2,
    }
    
    private readonly ICadDocument _document;
    private readonly CollaborationIssuesSerializer _issuesSerializer;
    private readonly ICadEmbeddedDataObjects _strategy;
    
    /// <summary>
    /// Initializes a new <see cref="RevitEmbeddedCollaborationIssuesProvider"/>.
    /// </summary>
    /// <param name="document">The <see cref="ICadDocument"/> to store data in.</param>
    /// <param name="issuesSerializer">The <see cref="CollaborationIssuesSerializer"/> used to serialize and deserialize <see cref="EmbeddedIssuesData"/>.</param>
    /// <param name="logger">The <see cref="ILogger"/> to write log data to.</param>
    /// <param name="strategy"></param>
    public RevitEmbeddedCollaborationIssuesProvider(ICadDocument document, CollaborationIssuesSerializer issuesSerializer, ILogger logger, ICadEmbeddedDataObjects strategy) :
        base(document, issuesSerializer, logger, strategy)
    {
        _document = document;
        _issuesSerializer = issuesSerializer;
        _strategy = strategy;
    }

    /// <inheritdoc />
    protected override async Task<EmbeddedIssuesData> LoadIssuesOverrideAsync()
    {
        var issuesStoredIndividually = false;
        // A states object in the document means the per-issue storage format is already in use.
        var individuallyStoredData = _strategy.GetStoredData(_document, new DataObjectIdentifier(IssueStatesID))?.Data;
        if (individuallyStoredData != null)
        {
            issuesStoredIndividually = true;
            
            var deserializedStatesData = _issuesSerializer.Deserialize(individuallyStoredData);
            var newStates = deserializedStatesData.Payload.States;
                
            // Only take the states if they contain more states than the current ones.
            if (newStates.Count > IssueStates.Count)
            {
                IssueStates = newStates;
            }
            else if (IssueStates.Count > newStates.Count)
            {
                // Our state file is outdated, update.
                await Strategy.ExecuteOperationsAsync(Document, GetSaveStatesOperation()).ConfigureAwait(false);
            }
        }

        Exception? warning = null;
        
        var individuallyStoredIssueData = LoadAllIssueDataObjects();
            
        // Deserialize each issue individually
        var issues = (individuallyStoredIssueData.SelectMany(d => _issuesSerializer.Deserialize(d.Data, IssueStates).Payload.Issues ?? []))
            .ToList();
            
        // maxId seeds the ids given to merged legacy issues, so they never collide with existing
        // ids; with no issues numbering starts at 1.
        var maxId = issues.Count == 0 ? 0 : issues.Max(i => i.Id);

        var legacyData = await base.LoadIssuesOverrideAsync().ConfigureAwait(false);
        if (legacyData.Issues is not null)
        {
            // This serializer originally did not take a DataObjectIdentifier to identify each <see cref="EmbeddedData"/> object, so issues would stored sequentially in a list.
            if (issuesStoredIndividually)
            {
                // Legacy data alongside individually stored issues is unexpected, so it is
                // reported as a warning on the result rather than thrown.
                warning = new EmbeddedDataException(Localization.Revit.Collaboration_LegacyDataDetected_Body);
            }
            
            // Merge the issues from legacy storage mechanism into individually stored issues and delete legacy data
            foreach (CollaborationIssue legacyIssue in legacyData.Issues.OrderBy(i => i.Id))
            {
                // Legacy issues are renumbered in their old id order; e.g. with maxId 7, legacy
                // ids 1 and 2 become 8 and 9.
                issues.Add(new MergedIssue(++maxId, legacyIssue));
            }

            // Everything is saved before the legacy object is deleted, so a failure in between
            // leaves the legacy data to merge again on the next load.
            await SaveAllIssuesAsync(new EmbeddedIssuesData(issues, maxId, IssueStates)).ConfigureAwait(false);
            await DeleteAsync(IssuesGuid).ConfigureAwait(false);
        }

        return new EmbeddedIssuesData(issues, maxId, IssueStates) { Warning = warning };
    }

    private IEnumerable<DataObject> LoadAllIssueDataObjects()
    {
        // The buffer is shared across the predicate calls, so the query must be enumerated on one
        // thread.
        var guidBytes = new byte[16];
        return _strategy.GetAllStoredData(_document).Where(d =>
        {
            d.Identifier.Id.TryWriteBytes(guidBytes);
            // Issue objects have the type byte 1 first, the issue id in bytes 1 to 4, and zeros
            // from byte 5 on; any other layout is not treated as an issue.
            if (guidBytes[0] == (byte)ResourceTypes.Issue)
                return guidBytes.AsSpan(5).ContainsAnyExcept((byte)0) == false;
            return false;
        });
    }

    /// <inheritdoc />
    protected override void OnDataChanged(StoredDataObjectsModifications updates)
    {
        // Changes raised while ModifyDepth is above zero are skipped, since they come from this
        // provider's own writes.
        if (ModifyDepth == 0)
        {
            // We skip data changes while within a modification scope as those we a triggered by us.

            
            // Get the ids of all stored issue data objects
            var issueIds = LoadAllIssueDataObjects().Select(o => o.Identifier.Id);
            var modified = updates.Modified.Concat(updates.Added).Intersect(issueIds).Concat(updates.Removed.Where(IsIssueId));
            if (modified.Any())
            {
                // Stored issues changed, prompt the user
                OnIssuesReloadSuggested();
            }
        }
        base.OnDataChanged(updates);
    }

    /// <inheritdoc />
    protected override CadEmbeddedDataOperation GetSaveIssueOperation(ICollaborationIssue issue)
    {
        // Each issue is stored as its own one-issue payload whose stored id matches the issue id.
        var temp = new EmbeddedIssuesData([issue], issue.Id);
        var serialized =
            _issuesSerializer.Serialize(
                new EmbeddedData<EmbeddedIssuesData>("EmbeddedIssuesData", temp),
                IssueStates);
        return new SetEmbeddedDataOperation
        {
            DataObject = new DataObject(new DataObjectIdentifier(CalculateEmbeddedDataId(issue)), serialized),
        };
    }

    private static bool IsIssueId(Guid id)
    {
        Span<byte> bytes = stackalloc byte[16];
        id.TryWriteBytes(bytes);
        return bytes[0] == (byte)ResourceTypes.Issue && !bytes[5..].ContainsAnyExcept((byte)0);
    }

    private static Guid CalculateEmbeddedDataId(ICollaborationIssue issue)
    {
        // Builds the identifier recognised by LoadAllIssueDataObjects; for example issue id 5
        // gives bytes 01 05 00 00 00 followed by eleven zero bytes.
        Span<byte> guid = stackalloc byte[16];
        guid[0] = (byte)ResourceTypes.Issue;
        BitConverter.GetBytes(issue.Id).CopyTo(guid[1..]);
        return new Guid(guid);
    }

    /// <inheritdoc />
    protected override CadEmbeddedDataOperation GetDeleteIssueOperation(ICollaborationIssue issue)
    {
        return new DeleteEmbeddedDataOperation
        {
            Identifier = new DataObjectIdentifier(CalculateEmbeddedDataId(issue))
        };
    }

    /// <inheritdoc />
    protected override Task SaveAllIssuesOverrideAsync(EmbeddedIssuesData data)
    {
        // States only ever grow; a smaller incoming list never replaces the current one.
        if (data.States.Count > IssueStates.Count)
        {
            IssueStates = data.States;
        }
        // The states are written before the issues in a single batch, so issues are never stored
        // without their states.
        return Strategy.ExecuteOperationsAsync(Document, [GetSaveStatesOperation(), ..data.Issues?.Select(GetSaveIssueOperation) ?? []]);
    }

    private SetEmbeddedDataOperation GetSaveStatesOperation()
    {
        var serializedStates = Serialise(new EmbeddedData<EmbeddedIssuesData>("States", new EmbeddedIssuesData(null, IssueStates)));
        return new SetEmbeddedDataOperation
        {
            DataObject = new DataObject(new DataObjectIdentifier(IssueStatesID), serializedStates)
        };
    }

    /// <summary>
    /// Gives a legacy issue a new id while copying its other data from the legacy instance.
    /// </summary>
    private class MergedIssue(int id, ICollaborationIssue template)
        : CollaborationIssue(id, template.ExternalGuid, template.Author, template.CreationDate, template);
}
