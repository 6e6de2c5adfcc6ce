using System;

namespace Eltador.ViewModels.BimTrack.DTOs
{
    /// <summary>
    /// A viewpoint of an issue: camera, pin and the image taken from it.
    /// </summary>
    [Serializable]
    public class Viewpoint
    {
        public int Id { get; set; }

        public int IssueId { get; set; }

        public BimTrackImage Image { get; set; }

        public string ViewName { get; set; }

        public PerspectiveCamera PerspectiveCamera { get; set; }

        public Pinpoint Pinpoint { get; set; }
    }
}
