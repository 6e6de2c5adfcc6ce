// Stand-in for the CAD host program: the sun position stored with a CAD view.
namespace Eltador.Cad.Views;

public abstract record SunPosition;

/// <summary>A sun given directly by its direction (angles in radians).</summary>
public record ExplicitSunPosition : SunPosition
{
    public double Azimuth { get; init; }
    public double Altitude { get; init; }
}

/// <summary>A sun given by the place on earth and the local time.</summary>
public record PlaceAndTimeSunPosition : SunPosition
{
    public GeoLocation GeoLocation { get; init; } = new();
    public DateTimeOffset LocalTime { get; init; }
}

/// <summary>Latitude and longitude in radians, north angle in radians.</summary>
public record GeoLocation
{
    public double Latitude { get; init; }
    public double Longitude { get; init; }
    public double NorthAngle { get; init; }
}
