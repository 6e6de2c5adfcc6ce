/*
 * Serializable project settings as BIM Track sends them: nullable default ids for a new issue's
 * fields, a default due-date offset, a list of mandatory custom attribute ids and one boolean per
 * issue field saying whether it must be filled.
 */
using System;

namespace Eltador.ViewModels.BimTrack.DTOs
{
    /// <summary>
    /// A project's defaults for new issues and the issue fields it makes mandatory.
    /// </summary>
    [Serializable]
    public class ProjectSettings
    {
        /// <summary>
        /// This array has no initializer, so it stays null when not set, unlike
        /// IssueMandatoryCustomAttributeId.
        /// </summary>
        public DefaultProjectCustomAttribute[] DefaultProjectCustomAttributes { get; set; }

        /// <summary>
        /// Null here, and in the other nullable ids, means the project gives no default for that
        /// field.
        /// </summary>
        public int? DefaultProjectIssueLabelId { get; set; }

        public int? DefaultProjectIssuePriorityId { get; set; }

        public int? DefaultProjectIssueStatusId { get; set; }

        public int? DefaultProjectIssueTypeId { get; set; }

        public int? DefaultProjectPhaseId { get; set; }

        public int? DefaultProjectZoneId { get; set; }

        public int? DefaultDueDateDays { get; set; }

        public int[] IssueMandatoryCustomAttributeId { get; set; } = Array.Empty<int>();

        public bool IssueMandatoryAttributesAssignedTo { get; set; }

        public bool IssueMandatoryAttributesPriority { get; set; }

        public bool IssueMandatoryAttributesStatus { get; set; }

        public bool IssueMandatoryAttributesType { get; set; }

        public bool IssueMandatoryAttributesLabel { get; set; }

        public bool IssueMandatoryAttributesPhase { get; set; }

        public bool IssueMandatoryAttributesZone { get; set; }

        public bool IssueMandatoryAttributesIssueGroup { get; set; }

        public bool IssueMandatoryAttributesDueDate { get; set; }

        public bool IssueMandatoryAttributesNotify { get; set; }

        public bool IssueMandatoryAttributesTeam { get; set; }
    }
}
