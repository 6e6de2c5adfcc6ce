using System;
using Newtonsoft.Json;

namespace Eltador.ViewModels.BimTrack.DTOs
{
    /// <summary>
    /// Object to create/update an issue
    /// </summary>
    [Serializable]
    public class IssueSummaryInput
    {
        #region Required members

        /// <summary>
        /// Required - Issue title
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public string Title { get; set; }

        #endregion

        #region Properties

        /// <summary>
        /// Optional
        /// Issue description
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Description { get; set; }

        /// <summary>
        /// Optional - Issue group
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Group { get; set; }

        /// <summary>
        /// Optional - Identifier of the assigned user  
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int AssignedToUserId { get; set; }

        /// <summary>
        /// Optional - Issue due date
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public DateTime? DueDate { get; set; }

        /// <summary>
        /// Optional - Issue project phase identifier
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int ProjectPhaseId { get; set; }

        /// <summary>
        /// Optional - Issue project zone identifier
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int ProjectZoneId { get; set; }

        /// <summary>
        /// Optional - Issue priority identifier
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int PriorityId { get; set; }

        /// <summary>
        /// Optional - Issue status identifier
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int StatusId { get; set; }

        /// <summary>
        /// Optional - Issue type  identifier
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int TypeId { get; set; }

        /// <summary>
        /// Optional - Issue discipline identifiers
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int[] Disciplines { get; set; }

        /// <summary>
        /// Optional - Issue privacy
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public ConfidentialityInput Confidentiality { get; set; }

        /// <summary>
        /// Optional - Issue notify list
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public NotifyListInput NotifyList { get; set; }

        /// <summary>
        /// Optional - Issue custom attributes
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public ProjectAttributeInput[] CustomAttributes { get; set; }

        /// <summary>
        /// Optional - Determines if the issue is restricted
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool? IsRestricted { get; set; }

        #endregion
    }

    /// <summary>
    /// Update form of the issue input. It adds a default viewpoint and a list of viewpoints to
    /// delete.
    /// </summary>
    [Serializable]
    public class IssueSummaryUpdateInput : IssueSummaryInput
    {
        /// <summary>
        /// Optional - The viewpoint that the 3D viewer should show by default
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int DefaultViewpointId { get; set; }

        /// <summary>
        /// Optional - The viewpoints ids to delete
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int[] ViewpointToDeleteId { get; set; }
    }

    /// <summary>
    /// These fields have no ignore attribute, so null arrays are written as null.
    /// </summary>
    [Serializable]
    public class IssueCommentInput
    {
        public string Comment { get; set; }

        public int[] MentionedUsers { get; set; }

        public int[] MentionedTeams { get; set; }
    }

    /// <summary>
    /// Ids of the teams and users to notify. They should match ProjectTeam and user ids.
    /// </summary>
    [Serializable]
    public class NotifyListInput
    {
        /// <summary>
        /// Teams to notify
        /// </summary>
        public int[] TeamsToNotify { get; set; }

        /// <summary>
        /// Users to notify
        /// </summary>
        public int[] UsersToNotify { get; set; }
    }

    /// <summary>
    /// Team ids the issue is restricted to.
    /// </summary>
    [Serializable]
    public class ConfidentialityInput
    {
        /// <summary>
        /// Teams the issue is shared with
        /// </summary>
        public int[] TeamIds { get; set; }
    }

    /// <summary>
    /// Use ProjectAttributeValueIds for a selectable attribute and Value for a text attribute.
    /// </summary>
    [Serializable]
    public class ProjectAttributeInput
    {
        /// <summary>
        /// Project attribute identifier
        /// </summary>
        public int ProjectAttributeId { get; set; }

        /// <summary>
        /// Custom attribute value identifiers
        /// </summary>
        public int[] ProjectAttributeValueIds { get; set; }

        /// <summary>
        /// Value
        /// </summary>
        public string Value { get; set; }
    }
}
