/*
 * Copies sun settings between ViewSunPosition and the renderer's EltadorAPI.TimeData in both
 * directions. All eleven fields are moved one to one, so a round trip keeps every value. Only
 * SunMode is translated, through explicit switches, so the two enums do not need matching numeric
 * values. ToTimeData is an extension method on ViewSunPosition.
 */
using System;
using Eltador.RendererApi;

namespace Eltador.ViewModels.EltadorViews
{
    public static class ViewSunPositionConverter
    {
        public static ViewSunPosition FromTimeData(EltadorAPI.TimeData timeData)
        {
            return new ViewSunPosition
            {
                SunMode = FromRendererSunMode(timeData.sunMode),
                Day = timeData.day,
                Month = timeData.month,
                Year = timeData.year,
                Hour = timeData.hour,
                DiffHoursToGMT = timeData.diffHoursToGMT,
                Longitude = timeData.longitude,
                Latitude = timeData.latitude,
                SunX = timeData.sunX,
                SunY = timeData.sunY,
                SunZ = timeData.sunZ,
            };
        }

        public static EltadorAPI.TimeData ToTimeData(this ViewSunPosition sunPosition)
        {
            return new EltadorAPI.TimeData
            {
                sunMode = ToRendererSunMode(sunPosition.SunMode),
                day = sunPosition.Day,
                month = sunPosition.Month,
                year = sunPosition.Year,
                hour = sunPosition.Hour,
                diffHoursToGMT = sunPosition.DiffHoursToGMT,
                longitude = sunPosition.Longitude,
                latitude = sunPosition.Latitude,
                sunX = sunPosition.SunX,
                sunY = sunPosition.SunY,
                sunZ = sunPosition.SunZ
            };
        }

        /// <summary>
        /// Only DATE and VECTOR are mapped. Any other value, including one cast from an unlisted
        /// integer, throws ArgumentOutOfRangeException. A new mode has to be added to both
        /// switches.
        /// </summary>
        private static SunMode FromRendererSunMode(EltadorAPI.SunMode sunMode)
        {
            switch (sunMode)
            {
                case EltadorAPI.SunMode.DATE: return SunMode.DATE;
                case EltadorAPI.SunMode.VECTOR: return SunMode.VECTOR;
            }

            throw new ArgumentOutOfRangeException("sunMode");
        }

        /// <summary>
        /// This is the mirror of FromRendererSunMode, with the same two cases and the same
        /// exception for anything else.
        /// </summary>
        private static EltadorAPI.SunMode ToRendererSunMode(SunMode sunMode)
        {
            switch (sunMode)
            {
                case SunMode.DATE: return EltadorAPI.SunMode.DATE;
                case SunMode.VECTOR: return EltadorAPI.SunMode.VECTOR;
            }

            throw new ArgumentOutOfRangeException("sunMode");
        }
    }
}
