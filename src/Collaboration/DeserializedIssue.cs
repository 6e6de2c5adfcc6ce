using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Eltador.ViewModels.Collaboration
{
    // Helper class, since there's no way of making IEnumerable<CollaborationIssueComment> deserialize to
    // CollaborationIssueCommentCollection. The comment collection passed in here is only propagated to the base implementation.
    internal class DeserializedIssue : CollaborationIssue
    {
        /// <summary>
        /// Json.NET binds these parameters by name, so renaming one breaks deserialization of
        /// stored issues.
        /// </summary>
        [JsonConstructor]
        public DeserializedIssue(int id, Guid externalGuid, string author, DateTimeOffset creationDate, DateTimeOffset lastModified, IEnumerable<CollaborationIssueComment> comments)
            : base(id, externalGuid, author, creationDate, new CollaborationIssueCommentCollection(comments))
        {
            // Set after the base constructor; change notifications are suppressed until
            // MarkAsFullyConstructed.
            LastModified = lastModified;
        }
        
        public void MarkAsFullyConstructed()
        {
            // Called once deserialization finishes; from then on property changes raise
            // notifications normally.
            _fullyConstructed = true;
        }
        
        protected override void OnPropertyChanged(string? propertyName)
        {
            // Stops population during deserialization from looking like user edits.
            if (_fullyConstructed)
                base.OnPropertyChanged(propertyName);
        }
        
        private bool _fullyConstructed;
    }
}
