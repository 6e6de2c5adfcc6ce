/*
 * An embedded-data issue provider that also signals stored-object and property changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Eltador.ViewModels.Collaboration;

public interface IEmbeddedCollaborationIssuesProvider : ICollaborationIssuesProvider, IEmbeddedDataProvider<EmbeddedIssuesData>, IStoredDataObjectsNotification, INotifyPropertyChanged
{
    IReadOnlyCollection<CollaborationIssueState> IssueStates { get; }

    Task SaveAllIssuesAsync(EmbeddedIssuesData data);
    /// <summary>
    /// An async method cannot have out parameters, so guid is set when the method returns, possibly
    /// before the task completes.
    /// </summary>
    Task SaveResourceAsync(CollaborationResourceData data, out Guid guid);
}
