/*
 * Holds one comment on an issue: its author, creation time and text, with a numeric Id alongside a
 * string UniqueId.
 */
using System;

namespace Eltador.ViewModels.BimTrack.DTOs
{
    [Serializable]
    public class BimTrackComment
    {
        public int Id { get; set; }
        public BimTrackUser Author { get; set; }
        public DateTime CreationDate { get; set; }
        public string Comment { get; set; }
        public string UniqueId { get; set; }
    }
}
