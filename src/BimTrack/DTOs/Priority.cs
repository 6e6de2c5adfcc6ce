/*
 * Serializable BIM Track priority with a numeric id, a name, a colour string and an integer Order.
 */
using System;

namespace Eltador.ViewModels.BimTrack.DTOs
{
    [Serializable]
    public class Priority
    {
        public int Id { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Colour as "#RRGGBB".
        /// </summary>
        public string Color { get; set; }

        public int Order { get; set; }
    }
}
