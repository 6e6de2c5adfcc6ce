/*
 * Holds a sun direction given as azimuth and altitude.
 */
namespace Eltador.ViewModels.EltadorViews;

public class AzimuthAndAltitudeSunSettings
{
    public double Azimuth { get; set; }
    public double Altitude { get; set; }
}
