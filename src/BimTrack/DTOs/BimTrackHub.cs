using System;

namespace Eltador.ViewModels.BimTrack.DTOs
{
    /// <summary>
    /// A hub as returned by the tracker. All members are optional in the data, so CreationDate is
    /// nullable and the object references may be null.
    /// </summary>
    [Serializable]
    public class BimTrackHub
    {
        /// <summary>
        /// Hub identifier
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Hub name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Hub author (user)
        /// </summary>
        public BimTrackUser Author { get; set; }

        /// <summary>
        /// Hub image
        /// </summary>
        public BimTrackImage Image { get; set; }

        /// <summary>
        /// Hub creation date
        /// </summary>
        public DateTime? CreationDate { get; set; }
    }
}
