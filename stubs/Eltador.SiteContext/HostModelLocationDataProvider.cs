// Stand-in for the CAD host program: the project location of the open model (its geographic position, elevation and north angle),
// as the host's location dialog would set it; the address is looked up with the geocoding service.
using System.Globalization;
using Eltador.SiteContext.Geocoding;

namespace Eltador.SiteContext;

public sealed class HostModelLocationDataProvider(IGeocodingClient geocodingClient) : IModelLocationDataProvider
{
    /// <summary>The model's position; the host sets it from the drawing's geo-location.</summary>
    public GeocodingPoint Location { get; set; } = new(48.20833, 16.37253);

    /// <summary>Elevation of the model's origin above sea level, in metres.</summary>
    public double Elevation { get; set; }

    public double NorthAngle { get; set; }

    private ModelLocationData? _last;

    /// <summary>The model's location with its address; <paramref name="refresh"/> looks the address up again even when the location is unchanged.</summary>
    public async Task<ModelLocationData> GetModelLocationDataAsync(bool refresh)
    {
        if (!refresh && _last is { } last && last.GeoLocationAddress.GeoLocation == Location && last.Elevation == Elevation && last.NorthAngle == NorthAngle)
        {
            return last;
        }

        GeocodingResult result = await geocodingClient.GetLocationDataAsync(Location, CultureInfo.CurrentUICulture).ConfigureAwait(false);
        return _last = new ModelLocationData
        {
            GeoLocationAddress = new GeoLocationAddress { GeoLocation = Location, Address = result.Address },
            Elevation = Elevation,
            NorthAngle = NorthAngle,
        };
    }
}
