/*
 * Supplies starting values for each kind of custom object: five light types and a sound. Every
 * property is expression-bodied, so each read builds a fresh instance that a caller can change or
 * copy with `with` without touching any shared default.
 */
using Eltador.Cad.CustomObjects;

namespace Eltador.ViewModels.CustomObjects;

public static class CustomObjectDefaults
{
    public static SphericalLight SphericalLight =>
        new SphericalLight
        {
            LuminousIntensity = 1000, LightSourceRadius = 0
        };

    /// <summary>
    /// The beam angle is stored in radians. 60 degrees becomes about 1.047. IesLightEditStrategy
    /// copies this default when it switches back to a spot.
    /// </summary>
    public static SpotLight SpotLight =>
        new SpotLight
        {
            LuminousIntensity = 1000, BeamAngle = Calculator.DegreeToRadian(60)
        };

    public static LinearLight LinearLight =>
        new LinearLight
        {
            LuminousIntensity = 1000,
            Length = 0.3
        };

    public static RectangularLight RectangularLight =>
        new RectangularLight
        {
            LuminousPower = 1000, Length = 0.2, Width = 0.2
        };

    public static DiskLight DiskLight =>
        new DiskLight
        {
            LuminousPower = 1000, LightSourceRadius = 0.3
        };
    
    public static Sound Sound =>
        new Sound
        {
            SoundFilepath = null, 
            Volume = 100, 
            DistanceAtZeroVolume = 20, 
            DistanceAtFullVolume = 1
        };
}
