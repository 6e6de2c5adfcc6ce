/*
 * Serializable BIM Track status with a numeric id, a display name and a colour string.
 */
using System;

namespace Eltador.ViewModels.BimTrack.DTOs
{
    [Serializable]
    public class BimTrackStatus
    {
        public int Id { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Colour as "#RRGGBB".
        /// </summary>
        public string Color { get; set; }
    }
}
