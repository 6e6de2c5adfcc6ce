/*
 * Converts sun positions between CAD view types and renderer settings. Explicit or place-and-time
 * positions become SunAndLocationSettings, and renderer time data or stored direction vectors
 * become CAD explicit or place-and-time positions. Latitude and longitude are radians on the CAD
 * side and degrees on the renderer side.
 */
using System;

using Eltador.Cad;
using Eltador.Cad.Views;
using Eltador.RendererApi;
using Eltador.ViewModels.Renderer;
using Eltador.ViewModels.Screenshot;
using Eltador.ViewModels.EltadorViews;

using GlmSharp;

using SunMode = Eltador.RendererApi.EltadorAPI.SunMode;

namespace Eltador.ViewModels.ViewManagement;

public static class SunPositionConverter
{
    /// <summary>
    /// Converts the stored sun and location first, then overwrites FullTimeData with the view's sun
    /// override.
    /// </summary>
    public static SunAndLocationSettings ToSunAndLocationSettings(ViewData viewData)
    {
        var sunAndLocation = ToSunAndLocationSettings(viewData.SunAndLocation);
        sunAndLocation.FullTimeData = viewData.SunOverride;
        return sunAndLocation;
    }

    // Convert from CAD world to Eltador - don't mind the view direction.
    public static SunAndLocationSettings ToSunAndLocationSettings(SunPosition sunPosition)
    {
        // Explicit suns start from the default settings with only ExplicitSun replaced.
        // Place-and-time positions build fresh settings. Any other value, null included, gives
        // empty settings.
        return sunPosition switch
        {
            Eltador.Cad.Views.ExplicitSunPosition es => SunAndLocationSettings.Default with
            {
                ExplicitSun = CreateExplicitSun(es),
            },
            PlaceAndTimeSunPosition placeAndTime => new SunAndLocationSettings
            {
                DateTime = placeAndTime.LocalTime.DateTime,
                Location = CreateProjectLocation(placeAndTime),
            },
            _ => new SunAndLocationSettings { },
        };
    }

    private static ProjectLocation CreateProjectLocation(PlaceAndTimeSunPosition placeAndTimeSun)
    {
        // TimeZone is the offset in hours, so +05:30 gives 5.5. NorthAngle is copied without any
        // unit conversion.
        return new ProjectLocation
        {
            Longitude = Calculator.RadianToDegree(placeAndTimeSun.GeoLocation.Longitude),
            Latitude = Calculator.RadianToDegree(placeAndTimeSun.GeoLocation.Latitude),
            NorthAngle = placeAndTimeSun.GeoLocation.NorthAngle,
            TimeZone = placeAndTimeSun.LocalTime.Offset.TotalHours,
        };
    }

    private static RendererApi.ExplicitSunPosition CreateExplicitSun(Eltador.Cad.Views.ExplicitSunPosition explicitSun)
    {
        return new RendererApi.ExplicitSunPosition
        {
            Altitude = explicitSun.Altitude,
            Azimuth = explicitSun.Azimuth,
        };
    }

    public static SunPosition FromTimeData(EltadorAPI.TimeData date)
    {
        switch (date.sunMode)
        {
            case SunMode.SUN_MODE_DATE:
                // Builds midnight of the given date with an offset of diffHoursToGMT times 60
                // minutes, truncated toward zero (5.5 gives 330 minutes), then adds hour as a span
                // of hours. DateTimeOffset throws if that offset lies beyond fourteen hours.
                return new PlaceAndTimeSunPosition()
                {
                    GeoLocation = new GeoLocation
                    {
                        Latitude = Calculator.DegreeToRadian(date.latitude),
                        Longitude = Calculator.DegreeToRadian(date.longitude),
                        NorthAngle = 0.0
                    },
                    LocalTime =
                        new DateTimeOffset(
                            date.year,
                            date.month,
                            date.day,
                            0,
                            0,
                            0,
                            TimeSpan.FromMinutes((long)(int)((date.diffHoursToGMT) * 60))) +
                        TimeSpan.FromHours(date.hour),
                };
            case SunMode.SUN_MODE_DIRECTION:
                // The vector is normalised before conversion, so only its direction counts.
                var isoSun = new dvec3(date.sunX, date.sunY, date.sunZ);

                // - Eltador always sends a "North angle" of 0.0 to the renderer, so we normalize to ISO -
                var settings = SunSettingsConverter.ConvertToAzimuthAndAltitude(isoSun.Normalized, 0);

                return new Eltador.Cad.Views.ExplicitSunPosition()
                {
                    Azimuth = settings.Azimuth,
                    Altitude = settings.Altitude,
                };
            default:
                // Every other sun mode, the invalid one included, throws.
                throw new ArgumentOutOfRangeException(nameof(date), "Invalid sun mode");
        }
    }
    
    /// <summary>
    /// Applies the same conversion as the direction case of FromTimeData to a stored view sun
    /// vector.
    /// </summary>
    public static SunPosition ToCadSunPosition(this ViewSunPosition viewSunPosition)
    {
        var isoSun = new dvec3(viewSunPosition.SunX, viewSunPosition.SunY, viewSunPosition.SunZ);

        // - Eltador always sends a "North angle" of 0.0 to the renderer, so we normalize to ISO -
        var settings = SunSettingsConverter.ConvertToAzimuthAndAltitude(isoSun.Normalized, 0);

        return new Eltador.Cad.Views.ExplicitSunPosition()
        {
            Azimuth = settings.Azimuth,
            Altitude = settings.Altitude,
        };
    }
}
