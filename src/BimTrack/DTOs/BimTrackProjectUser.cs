using System;

namespace Eltador.ViewModels.BimTrack.DTOs
{
    /// <summary>
    /// A user's membership in a project: their role, teams and default filter.
    /// </summary>
    [Serializable]
    public class BimTrackProjectUser
    {
        /// <summary>
        /// User
        /// </summary>
        public BimTrackUser User { get; set; }

        /// <summary>
        /// Role in project
        /// </summary>
        public BimTrackUserRole Role { get; set; }

        /// <summary>
        /// Teams the user is part of
        /// </summary>
        public ProjectTeam[] Teams { get; set; }

        /// <summary>
        /// Default filter identifier applied to the user
        /// </summary>
        public int? DefaultFilterTemplateId { get; set; }
    }
}
