/*
 * Holds an image's metadata with two addresses, one for the thumbnail and one for the full image,
 * each paired with its own nullable expiry time.
 */
using System;

namespace Eltador.ViewModels.BimTrack.DTOs
{
    [Serializable]
    public class BimTrackImage
    {
        public Uri ThumbnailUrl { get; set; }
        public DateTime? ThumbnailUrlExpiration { get; set; }

        public int Id { get; set; }
        public string Name { get; set; }

        public int Size { get; set; }
        public DateTime? Date { get; set; }
        
        public Uri Url { get; set; }
        public DateTime? UrlExpiration { get; set; }
    }
}
