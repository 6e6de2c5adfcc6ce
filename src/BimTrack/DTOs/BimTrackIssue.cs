/*
 * Describes an issue as read from the tracker, together with its nested teams, disciplines,
 * phases, zones, types, custom attributes and notify lists. FromJson is the entry point that
 * applies the date handling below. Nested arrays and objects stay null when the JSON omits them.
 */
using System;
using System.Globalization;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Eltador.ViewModels.BimTrack.DTOs
{
    [Serializable]
    public class BimTrackIssue
    {
        /// <summary>
        /// DateParseHandling.None keeps date text unparsed until the converter reads it for a
        /// DateTime property. The converter treats text without an offset as UTC and shifts text
        /// with an offset to UTC, so "14:00+02:00" becomes 12:00 UTC.
        /// MetadataPropertyHandling.Ignore reads "$"-prefixed names such as $type as ordinary
        /// properties, not as metadata.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            Converters =
            {
                new IsoDateTimeConverter { DateTimeStyles = DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal }
            }
        };

        public static BimTrackIssue FromJson(string json) => 
            JsonConvert.DeserializeObject<BimTrackIssue>(json, Settings);

        public int Id { get; set; }

        public int ProjectId { get; set; }

        public string Title { get; set; }

        public int Number { get; set; }

        public string Description { get; set; }

        public string Group { get; set; }

        public BimTrackUser Author { get; set; }

        public BimTrackUser AssignedTo { get; set; }

        public BimTrackUser LastModificationAuthor { get; set; }

        /// <summary>
        /// This is non-nullable, so a missing value leaves DateTime.MinValue, while DueDate and
        /// ClosingDate stay null.
        /// </summary>
        public DateTime LastModificationDate { get; set; }

        public DateTime? DueDate { get; set; }

        public System.DateTime CreationDate { get; set; }

        public DateTime? ClosingDate { get; set; }

        public int? DefaultViewpointId { get; set; }

        public Discipline[] Disciplines { get; set; }

        public Phase ProjectPhase { get; set; }

        public Zone ProjectZone { get; set; }

        public Priority Priority { get; set; }

        public BimTrackStatus Status { get; set; }

        public IssueType Type { get; set; }

        public Confidentiality Confidentiality { get; set; }

        public NotifyList NotifyList { get; set; }

        public ProjectAttribute[] CustomAttributes { get; set; }

        public string CreationSource { get; set; }

        public bool? IsRestricted { get; set; }

        public Viewpoint[] Viewpoints { get; set; }
    }

    [Serializable]
    public class Confidentiality
    {
        /// <summary>
        /// Each entry wraps its team in a Team property, matching the nested JSON shape. NotifyList
        /// uses the same wrapper for teams but lists users directly.
        /// </summary>
        public IssueProjectTeam[] Teams { get; set; }
    }

    [Serializable]
    public class IssueProjectTeam
    {
        public ProjectTeam Team { get; set; }
    }

    [Serializable]
    public class ProjectTeam
    {
        public int Id { get; set; }

        public string Name { get; set; }
    }

    [Serializable]
    public class Discipline
    {
        public string Name { get; set; }

        public int Id { get; set; }
    }

    [Serializable]
    public class ProjectAttribute
    {
        /// <summary>
        /// Project attribute identifier
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Project attribute name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Retrieves whether or not the project attribute is mandatory
        /// </summary>
        public bool IsMandatory { get; set; }

        /// <summary>
        /// Retrieves the predefined values of an attribute
        /// </summary>
        public IssueAttributeValue[] PredefinedValues { get; set; }

        /// <summary>
        /// If the project attribute is not a selectable attribute type then this will contain its value
        /// </summary>
        public string TextValue { get; set; }
    }

    [Serializable]
    public class IssueType
    {
        public int Id { get; set; }

        public string Color { get; set; }

        public string Name { get; set; }
    }

    [Serializable]
    public class Phase
    {
        public int Id { get; set; }

        public string Color { get; set; }

        public string Name { get; set; }
    }

    /// <summary>
    /// Has the same fields as Phase, Zone and IssueType, and holds the selectable choices of a
    /// custom attribute.
    /// </summary>
    [Serializable]
    public class IssueAttributeValue
    {
        public int Id { get; set; }

        public string Color { get; set; }

        public string Name { get; set; }
    }

    [Serializable]
    public class Zone
    {
        public int Id { get; set; }

        public string Color { get; set; }

        public string Name { get; set; }
    }

    [Serializable]
    public class NotifyList
    {
        public IssueProjectTeam[] TeamsToNotify { get; set; }

        public BimTrackUser[] UsersToNotify { get; set; }
    }
}
