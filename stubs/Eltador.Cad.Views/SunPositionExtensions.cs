// Stand-in for the CAD host program: the sun direction of an explicit sun position.
using GlmSharp;

namespace Eltador.Cad.Views;

public static class SunPositionExtensions
{
    /// <summary>
    /// The unit vector towards the sun (Y up, -Z north at a north angle of 0), the inverse of the
    /// library's azimuth/altitude conversion: azimuth is measured from north towards +X.
    /// </summary>
    public static dvec3 ToSunVector(this ExplicitSunPosition sunPosition, double northAngle)
    {
        ArgumentNullException.ThrowIfNull(sunPosition);
        double azimuth = sunPosition.Azimuth + northAngle;
        double cosAltitude = Math.Cos(sunPosition.Altitude);
        return new dvec3(cosAltitude * Math.Sin(azimuth), Math.Sin(sunPosition.Altitude), -cosAltitude * Math.Cos(azimuth));
    }
}
