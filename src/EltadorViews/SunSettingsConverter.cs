/*
 * Turns a sun direction vector into an altitude and an azimuth in radians, with the azimuth
 * measured relative to trueNorth.
 */
using System;
using GlmSharp;

namespace Eltador.ViewModels.EltadorViews;

public static class SunSettingsConverter
{
    public static AzimuthAndAltitudeSunSettings ConvertToAzimuthAndAltitude(dvec3 sunVector, double trueNorth)
    {
        // This expects a unit vector. A y outside the range -1 to 1 gives NaN, which becomes 0.
        var altitude = Math.Asin(sunVector.y);
        if (double.IsNaN(altitude)) altitude = 0.0;

        // Measured from -z toward +x. For example, (1, 0, 0) with trueNorth 0 gives π/2. A
        // negative result is wrapped once by adding 2π.
        var azimuth = Math.Atan2(sunVector.x, -sunVector.z) - trueNorth;
        if (azimuth < 0)
        {
            azimuth += 2 * Math.PI;
        }
        else if (double.IsNaN(azimuth))
        {
            azimuth = 0.0;
        }

        return new AzimuthAndAltitudeSunSettings { Altitude = altitude, Azimuth = azimuth };
    }
}
