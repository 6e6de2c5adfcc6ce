// Replacement for the maker's site-context library (Eltador.SiteContext): conversions between geographic and site coordinates, and
// interpolation on the elevation mesh.
using Eltador.SiteContext.DataTypes;
using Eltador.SiteContext.Geocoding;
using GlmSharp;

namespace Eltador.SiteContext;

public static class CoordinateConverter
{
    public const double EarthRadius = 6378137.0;

    /// <summary>Position in metres relative to <paramref name="reference"/> (x = longitude, y = latitude, in degrees): x east, y north, z the given elevation.</summary>
    public static dvec3 GeographicToRelativePosition(dvec2 reference, double latitude, double longitude, double elevation)
    {
        double metresPerDegree = EarthRadius * Math.PI / 180;
        return new dvec3(
            (longitude - reference.x) * metresPerDegree * Math.Cos(reference.y * Math.PI / 180),
            (latitude - reference.y) * metresPerDegree,
            elevation);
    }

    /// <summary>The inverse of <see cref="GeographicToRelativePosition"/>.</summary>
    public static GeocodingPoint RelativePositionToGeographic(dvec2 reference, dvec2 position)
    {
        double metresPerDegree = EarthRadius * Math.PI / 180;
        return new GeocodingPoint(
            reference.y + position.y / metresPerDegree,
            reference.x + position.x / (metresPerDegree * Math.Cos(reference.y * Math.PI / 180)));
    }

    public static dvec3 GeographicToRelativePosition(GeocodingPoint reference, GeocodingPoint point, double elevation = 0) =>
        GeographicToRelativePosition(new dvec2(reference.Longitude, reference.Latitude), point.Latitude, point.Longitude, elevation);
}

/// <summary>Web-Mercator tile space (256-pixel tiles).</summary>
public static class GeographicTileSpaceConverter
{
    public static double MetresPerPixel(double latitude, int zoom) =>
        2 * Math.PI * CoordinateConverter.EarthRadius * Math.Cos(latitude * Math.PI / 180) / (256 * Math.Pow(2, zoom));

    /// <summary>The position in tile units at the given zoom (x to the east, y to the south).</summary>
    public static dvec2 GetTileLocation(GeocodingPoint point, int zoom)
    {
        double n = Math.Pow(2, zoom);
        double latitude = point.Latitude * Math.PI / 180;
        return new dvec2(
            (point.Longitude + 180) / 360 * n,
            (1 - Math.Log(Math.Tan(latitude) + 1 / Math.Cos(latitude)) / Math.PI) / 2 * n);
    }
}

public static class ElevationInterpolator
{
    /// <summary>The point with its z set to the height of the elevation mesh below it.</summary>
    public static dvec3 InterpolateElevation(ElevationData elevation, dvec3 point)
    {
        if (elevation.IsEmpty)
        {
            return new dvec3(point.xy, 0);
        }

        int triangle = GetTriangleIndexFromPoint(elevation, point.xy);
        (dvec3 a, dvec3 b, dvec3 c) = Corners(elevation, triangle);
        dvec3 weights = Barycentric(point.xy, a.xy, b.xy, c.xy);
        return new dvec3(point.xy, weights.x * a.z + weights.y * b.z + weights.z * c.z);
    }

    /// <summary>The index into <see cref="ElevationData.TriangleIndices"/> of the first corner of the triangle below the point;
    /// for a point outside the mesh, the triangle nearest to it.</summary>
    public static int GetTriangleIndexFromPoint(ElevationData elevation, dvec2 point)
    {
        int nearest = 0;
        double nearestDistance = double.MaxValue;
        for (int i = 0; i + 2 < elevation.TriangleIndices.Length; i += 3)
        {
            (dvec3 a, dvec3 b, dvec3 c) = Corners(elevation, i);
            dvec3 w = Barycentric(point, a.xy, b.xy, c.xy);
            if (w.x >= -1e-9 && w.y >= -1e-9 && w.z >= -1e-9)
            {
                return i;
            }

            double distance = (point - (a.xy + b.xy + c.xy) / 3).Length;
            if (distance < nearestDistance)
            {
                nearestDistance = distance;
                nearest = i;
            }
        }

        return nearest;
    }

    private static (dvec3, dvec3, dvec3) Corners(ElevationData elevation, int index) =>
        (elevation.Points[elevation.TriangleIndices[index]], elevation.Points[elevation.TriangleIndices[index + 1]], elevation.Points[elevation.TriangleIndices[index + 2]]);

    private static dvec3 Barycentric(dvec2 p, dvec2 a, dvec2 b, dvec2 c)
    {
        double det = (b.y - c.y) * (a.x - c.x) + (c.x - b.x) * (a.y - c.y);
        if (Math.Abs(det) < 1e-12)
        {
            return new dvec3(-1);
        }

        double wa = ((b.y - c.y) * (p.x - c.x) + (c.x - b.x) * (p.y - c.y)) / det;
        double wb = ((c.y - a.y) * (p.x - c.x) + (a.x - c.x) * (p.y - c.y)) / det;
        return new dvec3(wa, wb, 1 - wa - wb);
    }
}
