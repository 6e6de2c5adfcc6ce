using System;
using System.Collections.Generic;

namespace Eltador.ViewModels.Collaboration;

/// <summary>
/// Provides services for temporary cacheing unsaved <see cref="CollaborationResourceData"/>.
/// </summary>
public class IssueResourceTracker : Dictionary<Guid, CollaborationResourceData>
{
    /// <summary>
    /// Stores the provided <see cref="CollaborationResourceData"/> in this cache.
    /// </summary>
    /// <param name="data">The <see cref="CollaborationResourceData"/> to cache.</param>
    /// <returns>An identifier that can be used to retrieve the stored data.</returns>
    /// <exception cref="ArgumentException"></exception>
    public Guid CreateResource(CollaborationResourceData data)
    {
        // Only the payload is checked; a null data argument itself fails with a
        // NullReferenceException here.
        if (data.Data == null)
            throw new ArgumentException("Resource contains no data.");

        // Each call gets a fresh key, so storing the same data twice yields two entries with
        // different identifiers.
        var newGuid = Guid.NewGuid();
        this[newGuid] = data;

        return newGuid;
    }

    /// <summary>
    /// Removes all <see cref="CollaborationResourceData"/> stored in this cache that are assigned to the provided <see cref="ICollaborationIssue"/>
    /// </summary>
    /// <param name="issue">The <see cref="ICollaborationIssue"/> to remove any stored data from.</param>
    public void ClearIssueResources(ICollaborationIssue issue)
    {
        // Guids with no cached entry are skipped silently, since Remove only reports false for a
        // missing key.
        foreach (var guid in issue.GetResourceGuids())
        {
            Remove(guid);
        }
    }
}
