/*
 * Serializable, versioned record of a view's sun settings: mode, date, hour, time-zone offset,
 * location and a sun vector. Each field matches one field of the renderer's TimeData, which
 * ViewSunPositionConverter copies in both directions.
 */
using System;
using Eltador.RendererApi;

namespace Eltador.ViewModels.EltadorViews
{
    [Serializable]
    public class ViewSunPosition : IVersionableData
    {
        public SunMode SunMode { get; set; }
        public int Day { get; set; }
        public int Month { get; set; }
        public int Year { get; set; }
        public float Hour { get; set; }
        public float DiffHoursToGMT { get; set; }
        public float Longitude { get; set; }
        public float Latitude { get; set; }
        public float SunX { get; set; }
        public float SunY { get; set; }
        public float SunZ { get; set; }

        public string TypeName { get; } = "SunPosition";
        public int Version { get; } = 1;
    }
}
