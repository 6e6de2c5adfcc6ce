/*
 * Describes a project together with the lookup lists its issues draw from: disciplines,
 * priorities, users, types, phases, zones, teams and custom attributes. Any list left out of the
 * JSON stays null.
 */
using System;

namespace Eltador.ViewModels.BimTrack.DTOs
{
    [Serializable]
    public class BimTrackProject
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public BimTrackUser Author { get; set; }

        public BimTrackImage Image { get; set; }

        /// <summary>
        /// This is non-nullable, unlike the hub's creation date, so a missing value becomes
        /// DateTime.MinValue.
        /// </summary>
        public DateTime CreationDate { get; set; }

        public string[] IssuesGroups { get; set; }

        public Discipline[] Disciplines { get; set; }

        public Priority[] Priorities { get; set; }

        public BimTrackUser[] Users { get; set; }

        public IssueType[] Types { get; set; }

        public Phase[] Phases { get; set; }

        public Zone[] Zones { get; set; }

        public ProjectTeam[] Teams { get; set; }

        public ProjectAttributeDetail[] ProjectCustomAttributes { get; set; }

        public ProjectSettings ProjectSettings { get; set; }
    }

    [Serializable]
    public class ProjectAttributeValue
    {
        public int Id { get; set; }

        public string Color { get; set; }

        public string Name { get; set; }
    }

    /// <summary>
    /// Pairs a custom attribute id with the id of one of its values, to be applied as a preset.
    /// </summary>
    [Serializable]
    public class DefaultProjectCustomAttribute
    {
        /// <summary>
        /// CustomAttributeId to apply default value
        /// </summary>
        public int CustomAttributeId { get; set; }

        /// <summary>
        /// custom attribute value id to apply as default
        /// </summary>
        public int CustomAttributeValueId { get; set; }
    }

    /// <summary>
    /// Has the same shape as Discipline: a name and a numeric id.
    /// </summary>
    [Serializable]
    public class TeamsAllowedForStatus
    {
        public string Name { get; set; }

        public int Id { get; set; }
    }

}
