// Replacement for the maker's site-context library (Eltador.SiteContext.Geocoding): the geocoding data types.
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace Eltador.SiteContext.Geocoding;

/// <summary>A geographic position in degrees (WGS 84).</summary>
public readonly record struct GeocodingPoint
{
    [JsonConstructor]
    public GeocodingPoint(double latitude, double longitude)
    {
        Latitude = latitude;
        Longitude = longitude;
    }

    public GeocodingPoint(GeocodingResult result)
        : this(result.Lat, result.Lon)
    {
    }

    public double Latitude { get; init; }
    public double Longitude { get; init; }

    private static readonly Regex CoordinatesPattern = new(
        @"^\s*(?<lat>[-+]?\d{1,2}(?:\.\d+)?)\s*[,;\s]\s*(?<lon>[-+]?\d{1,3}(?:\.\d+)?)\s*$", RegexOptions.CultureInvariant);

    /// <summary>Parses "latitude, longitude" in decimal degrees.</summary>
    public static bool TryParse(string? text, out GeocodingPoint point)
    {
        point = default;
        if (text is null)
        {
            return false;
        }

        Match match = CoordinatesPattern.Match(text);
        if (!match.Success)
        {
            return false;
        }

        double latitude = double.Parse(match.Groups["lat"].Value, CultureInfo.InvariantCulture);
        double longitude = double.Parse(match.Groups["lon"].Value, CultureInfo.InvariantCulture);
        if (Math.Abs(latitude) > 90 || Math.Abs(longitude) > 180)
        {
            return false;
        }

        point = new GeocodingPoint(latitude, longitude);
        return true;
    }

    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"{Latitude:0.######}, {Longitude:0.######}");
}

public sealed record GeocodingAddress
{
    public string? HouseNumber { get; init; }
    public string? Road { get; init; }
    public string? Postcode { get; init; }
    public string? City { get; init; }
    public string? Country { get; init; }

    public override string ToString() =>
        string.Join(", ", new[] { string.Join(" ", new[] { Road, HouseNumber }.Where(s => !string.IsNullOrEmpty(s))), string.Join(" ", new[] { Postcode, City }.Where(s => !string.IsNullOrEmpty(s))), Country }
            .Where(s => !string.IsNullOrEmpty(s)));
}

public sealed class GeocodingResult
{
    public GeocodingAddress? Address { get; init; }
    public double Lat { get; init; }
    public double Lon { get; init; }
    public string DisplayName { get; init; } = string.Empty;
}

/// <summary>The geocoding service: addresses for a position (reverse) and positions for a text (forward).</summary>
public interface IGeocodingClient
{
    Task<GeocodingResult> GetLocationDataAsync(GeocodingPoint point, CultureInfo language, CancellationToken cancellationToken = default);

    Task<GeocodingResult[]> GetLocationDataAsync(string query, CultureInfo language, CancellationToken cancellationToken = default);
}
