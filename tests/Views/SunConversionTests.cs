/*
 * Checks how sun positions convert between the renderer's TimeData, the CAD's sun positions and
 * the stored ViewSunPosition. It covers direction to azimuth and altitude, date mode to a
 * place-and-time sun, vector mode to an explicit sun, and round trips through the stored form.
 */
using Eltador.Cad.Views;
using Eltador.RendererApi;
using Eltador.ViewModels.EltadorViews;
using Eltador.ViewModels.ViewManagement;
using ExplicitSunPosition = Eltador.Cad.Views.ExplicitSunPosition;
using GlmSharp;
using Xunit;

namespace Eltador.ViewModels.Tests.Views;

/// <summary>Sun positions between renderer, CAD and stored forms.</summary>
public class SunConversionTests
{
    /// <summary>
    /// -z gives azimuth 0, +x gives π/2, +z gives π and -x gives 3π/2, so azimuth grows from -z
    /// through +x. Every row has altitude 0 because y is 0.
    /// </summary>
    [Theory]
    [InlineData(1, 0, 0, 0, Math.PI / 2)]
    [InlineData(-1, 0, 0, 0, 3 * Math.PI / 2)]
    [InlineData(0, 0, -1, 0, 0)]
    [InlineData(0, 0, 1, 0, Math.PI)]
    public void ConvertsASunDirectionToAzimuthFromNorthAndAltitude(double x, double y, double z, double altitude, double azimuth)
    {
        var result = SunSettingsConverter.ConvertToAzimuthAndAltitude(new dvec3(x, y, z), 0);

        Assert.Equal(altitude, result.Altitude, 9);
        Assert.Equal(azimuth, result.Azimuth, 9);
    }

    [Fact]
    public void RendererDateBecomesAPlaceAndTimeSunOfTheCad()
    {
        var date = new EltadorAPI.TimeData
        {
            sunMode = EltadorAPI.SunMode.DATE, year = 2024, month = 6, day = 21, hour = 12, diffHoursToGMT = 2,
            latitude = 45f, longitude = 10f,
        };

        // Date mode yields a place-and-time sun; diffHoursToGMT 2 becomes a +2 hour offset on
        // 12:00.
        var sun = Assert.IsType<PlaceAndTimeSunPosition>(SunPositionConverter.FromTimeData(date));

        Assert.Equal(new DateTimeOffset(2024, 6, 21, 12, 0, 0, TimeSpan.FromHours(2)), sun.LocalTime);
        // The renderer's degrees become the CAD's radians.
        Assert.Equal(Math.PI / 4, sun.GeoLocation.Latitude, 6);
    }

    [Fact]
    public void RendererSunDirectionBecomesAnExplicitSunOfTheCad()
    {
        // The vector (2,0,0) is not of unit length, yet it gives the same π/2 as +x, so only its
        // direction counts.
        var date = new EltadorAPI.TimeData { sunMode = EltadorAPI.SunMode.VECTOR, sunX = 2, sunY = 0, sunZ = 0 };

        var sun = Assert.IsType<ExplicitSunPosition>(SunPositionConverter.FromTimeData(date));

        Assert.Equal(Math.PI / 2, sun.Azimuth, 6);
        Assert.Equal(0, sun.Altitude, 6);
    }

    [Fact]
    public void ASunWithoutModeCannotBeConverted()
    {
        // The invalid mode has no CAD sun and throws.
        Assert.Throws<ArgumentOutOfRangeException>(() =>
            SunPositionConverter.FromTimeData(new EltadorAPI.TimeData { sunMode = EltadorAPI.SunMode.SUN_MODE_INVALID }));
    }

    [Theory]
    [InlineData(EltadorAPI.SunMode.DATE)]
    [InlineData(EltadorAPI.SunMode.VECTOR)]
    public void StoredSunReadsBackTheRendererSun(EltadorAPI.SunMode mode)
    {
        var t = new EltadorAPI.TimeData
        {
            sunMode = mode, year = 2025, month = 3, day = 9, hour = 15.5f, diffHoursToGMT = -5,
            latitude = 40.7f, longitude = -74f, sunX = 0.3f, sunY = 0.8f, sunZ = -0.5f,
        };

        // Both modes must come back field for field, including the fractional hour 15.5 and the
        // negative offset.
        var back = ViewSunPositionConverter.FromTimeData(t).ToTimeData();

        Assert.Equal(t, back);
    }

    [Fact]
    public void StoredSunBecomesTheExplicitSunOfTheCadView()
    {
        // The stored vector (0,0,-3) points along -z, so azimuth and altitude are both 0.
        var stored = new ViewSunPosition { SunMode = SunMode.VECTOR, SunX = 0, SunY = 0, SunZ = -3 };

        var sun = Assert.IsType<ExplicitSunPosition>(stored.ToCadSunPosition());

        Assert.Equal(0, sun.Azimuth, 6);
        Assert.Equal(0, sun.Altitude, 6);
    }
}
