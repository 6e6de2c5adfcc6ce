// Replacement for the remote geocoding service: searches the places of a small data file shipped with the stubs (places.json),
// or of the file that a setting names, forward by text and reverse by nearest place.
using System.Globalization;
using System.Reflection;
using Newtonsoft.Json;

namespace Eltador.SiteContext.Geocoding;

public sealed class LocalGeocodingClient : IGeocodingClient
{
    /// <summary>A place farther than this from the asked point gives no address.</summary>
    public const double MaximumReverseDistanceMetres = 2000;

    private readonly Lazy<Place[]> _places;

    public LocalGeocodingClient(string? placesFile = null)
    {
        _places = new Lazy<Place[]>(() => JsonConvert.DeserializeObject<Place[]>(placesFile is null ? ReadShippedPlaces() : File.ReadAllText(placesFile)) ?? []);
    }

    /// <summary>While set and not finished, a reverse lookup answers only after it, as a slow server answers late.</summary>
    public Task? ReverseLookupHold { get; set; }

    public async Task<GeocodingResult> GetLocationDataAsync(GeocodingPoint point, CultureInfo language, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (ReverseLookupHold is { } hold)
        {
            await hold;
        }

        Place? nearest = _places.Value.MinBy(p => DistanceMetres(point, new GeocodingPoint(p.Lat, p.Lon)));
        if (nearest is null || DistanceMetres(point, new GeocodingPoint(nearest.Lat, nearest.Lon)) > MaximumReverseDistanceMetres)
        {
            return new GeocodingResult { Lat = point.Latitude, Lon = point.Longitude, DisplayName = point.ToString() };
        }

        return ToResult(nearest);
    }

    public Task<GeocodingResult[]> GetLocationDataAsync(string query, CultureInfo language, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        string[] words = (query ?? string.Empty).Split([' ', ','], StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            return Task.FromResult(Array.Empty<GeocodingResult>());
        }

        GeocodingResult[] results = _places.Value
            .Where(p => words.All(w => p.SearchText.Contains(w, StringComparison.CurrentCultureIgnoreCase)))
            .Select(ToResult)
            .ToArray();
        return Task.FromResult(results);
    }

    /// <summary>Great-circle distance (haversine) in metres.</summary>
    public static double DistanceMetres(GeocodingPoint a, GeocodingPoint b)
    {
        const double earthRadius = 6371008.8;
        double dLat = (b.Latitude - a.Latitude) * Math.PI / 180;
        double dLon = (b.Longitude - a.Longitude) * Math.PI / 180;
        double h = Math.Pow(Math.Sin(dLat / 2), 2) +
                   Math.Cos(a.Latitude * Math.PI / 180) * Math.Cos(b.Latitude * Math.PI / 180) * Math.Pow(Math.Sin(dLon / 2), 2);
        return 2 * earthRadius * Math.Asin(Math.Min(1, Math.Sqrt(h)));
    }

    private static GeocodingResult ToResult(Place place) => new()
    {
        Lat = place.Lat,
        Lon = place.Lon,
        Address = place.Address,
        DisplayName = string.IsNullOrEmpty(place.Name) ? place.Address?.ToString() ?? string.Empty : $"{place.Name}, {place.Address}",
    };

    private static string ReadShippedPlaces()
    {
        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Eltador.SiteContext.Geocoding/places.json")!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private sealed class Place
    {
        public string? Name { get; set; }
        public double Lat { get; set; }
        public double Lon { get; set; }
        public GeocodingAddress? Address { get; set; }

        [JsonIgnore]
        public string SearchText => $"{Name} {Address}";
    }
}
