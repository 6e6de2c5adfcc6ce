// Replacement for the maker's site-context library (Eltador.SiteContext): builds the 3D site context from the downloaded map data
// and the elevation mesh, and fits the terrain to the visible streets.
using Eltador.SiteContext.DataTypes;
using GlmSharp;

namespace Eltador.SiteContext;

public sealed class SiteContextBuilder
{
    /// <summary>Streets lie this far above the terrain, so that they are not hidden in it.</summary>
    public const double StreetOffset = 0.05;
    /// <summary>Terrain under a visible street is lowered to this far below the street.</summary>
    public const double TerrainBelowStreet = 0.1;

    private readonly ElevationData _elevation;
    private readonly BoundingBox _boundingBox;
    private readonly List<SiteContextStreetData> _streets;
    private readonly Dictionary<int, SiteContextTerrainSegment> _lastTerrain = new();

    public SiteContextBuilder(ElevationData elevation, BoundingBox boundingBox)
        : this(elevation, boundingBox, [], [])
    {
    }

    /// <param name="visibleStreets">The streets that were visible when the terrain was last stored (the caller passes every street minus the hidden ones).</param>
    public SiteContextBuilder(ElevationData elevation, BoundingBox boundingBox, IEnumerable<SiteContextStreetData> streets, IEnumerable<SiteContextMetaDataKey> visibleStreets)
    {
        _elevation = elevation;
        _boundingBox = boundingBox;
        _streets = streets.ToList();
        // The terrain as it was last stored: fitted to the streets that were visible then.
        SiteContextMetaDataKey[] visible = visibleStreets.ToArray();
        foreach (SiteContextTerrainSegment segment in BuildTerrain(visible))
        {
            _lastTerrain[segment.ElevationTriangleIndex] = segment;
        }
    }

    public BoundingBox BoundingBox => _boundingBox;

    /// <summary>Meshes for every building, landmark and street, and one terrain segment per elevation triangle, fitted to all streets.</summary>
    public SiteContext3dData[] Build3dModel(List<SiteContextPseudo3dData> data)
    {
        _streets.Clear();
        _streets.AddRange(data.OfType<SiteContextStreetData>());
        var result = new List<SiteContext3dData>();
        foreach (SiteContextPseudo3dData item in data)
        {
            switch (item)
            {
                case SiteContextBuildingData building:
                    result.Add(Extrude(building.MetaData, building.Points, building.Height, new SiteContextWallMaterial(), new SiteContextRoofMaterial()));
                    break;
                case SiteContextLandmarkData landmark:
                    result.Add(Extrude(landmark.MetaData, landmark.Points, landmark.Height, new SiteContextLandmarkMaterial(), new SiteContextLandmarkMaterial()));
                    break;
                case SiteContextStreetData street:
                    result.Add(new SiteContext3dData { MetaData = street.MetaData, Meshes = [StreetMesh(street)] });
                    break;
            }
        }

        result.AddRange(BuildEvelationMeshFull(_streets.Select(s => new SiteContextMetaDataKey(s.MetaData.Id, SiteContextMetaDataType.Street)).ToArray()));
        return [.. result];
    }

    /// <summary>Every terrain segment, fitted to the given streets.</summary>
    public SiteContextTerrainSegment[] BuildEvelationMeshFull(SiteContextMetaDataKey[] visibleStreets)
    {
        SiteContextTerrainSegment[] terrain = BuildTerrain(visibleStreets);
        _lastTerrain.Clear();
        foreach (SiteContextTerrainSegment segment in terrain)
        {
            _lastTerrain[segment.ElevationTriangleIndex] = segment;
        }

        return terrain;
    }

    /// <summary>The terrain segments that change when the terrain is fitted to the given streets instead of the last ones.</summary>
    public SiteContextTerrainSegment[] BuildElevationMeshDelta(SiteContextMetaDataKey[] visibleStreets)
    {
        var changed = new List<SiteContextTerrainSegment>();
        foreach (SiteContextTerrainSegment segment in BuildTerrain(visibleStreets))
        {
            if (!_lastTerrain.TryGetValue(segment.ElevationTriangleIndex, out SiteContextTerrainSegment? last) ||
                !last.Meshes[0].Points.SequenceEqual(segment.Meshes[0].Points))
            {
                changed.Add(segment);
                _lastTerrain[segment.ElevationTriangleIndex] = segment;
            }
        }

        return [.. changed];
    }

    private SiteContextTerrainSegment[] BuildTerrain(SiteContextMetaDataKey[] visibleStreets)
    {
        if (_elevation.IsEmpty)
        {
            return [];
        }

        var keys = visibleStreets.ToHashSet();
        SiteContextStreetData[] streets = _streets.Where(s => keys.Contains(new SiteContextMetaDataKey(s.MetaData.Id, SiteContextMetaDataType.Street))).ToArray();
        dvec3[] fitted = _elevation.Points.Select(p => FitToStreets(p, streets)).ToArray();
        var segments = new SiteContextTerrainSegment[_elevation.TriangleIndices.Length / 3];
        for (int i = 0; i < segments.Length; i++)
        {
            int first = i * 3;
            segments[i] = new SiteContextTerrainSegment
            {
                MetaData = SiteContextElevationMetaData.Default,
                ElevationTriangleIndex = first,
                Meshes =
                [
                    new SiteContextMesh
                    {
                        Points = [fitted[_elevation.TriangleIndices[first]], fitted[_elevation.TriangleIndices[first + 1]], fitted[_elevation.TriangleIndices[first + 2]]],
                        TriangleIndices = [0, 1, 2],
                        Material = new SiteContextGroundMaterial(),
                    },
                ],
            };
        }

        return segments;
    }

    // A terrain point under a street is lowered below the street's surface.
    private dvec3 FitToStreets(dvec3 point, IEnumerable<SiteContextStreetData> streets)
    {
        double z = point.z;
        foreach (SiteContextStreetData street in streets)
        {
            for (int i = 0; i + 1 < street.Points.Length; i++)
            {
                dvec2 closest = ClosestOnSegment(point.xy, street.Points[i], street.Points[i + 1]);
                if ((closest - point.xy).Length <= street.Width / 2)
                {
                    z = Math.Min(z, Height(closest) + StreetOffset - TerrainBelowStreet);
                }
            }
        }

        return new dvec3(point.xy, z);
    }

    private SiteContext3dData Extrude(SiteContextMetaData metaData, dvec2[] outline, double height, SiteContextMaterial wallMaterial, SiteContextMaterial roofMaterial)
    {
        dvec2[] ring = SignedArea(outline) < 0 ? outline.Reverse().ToArray() : outline;
        double bottom = ring.Min(Height);
        double top = bottom + height;
        var wallPoints = new List<dvec3>();
        var wallIndices = new List<int>();
        for (int i = 0; i < ring.Length; i++)
        {
            dvec2 a = ring[i];
            dvec2 b = ring[(i + 1) % ring.Length];
            int start = wallPoints.Count;
            wallPoints.AddRange([new dvec3(a, bottom), new dvec3(b, bottom), new dvec3(b, top), new dvec3(a, top)]);
            wallIndices.AddRange([start, start + 1, start + 2, start, start + 2, start + 3]);
        }

        return new SiteContext3dData
        {
            MetaData = metaData,
            Meshes =
            [
                new SiteContextMesh { Points = [.. wallPoints], TriangleIndices = [.. wallIndices], Material = wallMaterial },
                new SiteContextMesh { Points = ring.Select(p => new dvec3(p, top)).ToArray(), TriangleIndices = Triangulate(ring), Material = roofMaterial },
            ],
        };
    }

    private SiteContextMesh StreetMesh(SiteContextStreetData street)
    {
        var points = new List<dvec3>();
        var indices = new List<int>();
        for (int i = 0; i + 1 < street.Points.Length; i++)
        {
            dvec2 a = street.Points[i];
            dvec2 b = street.Points[i + 1];
            dvec2 direction = (b - a).Normalized;
            dvec2 side = new dvec2(-direction.y, direction.x) * (street.Width / 2);
            int start = points.Count;
            points.AddRange([Draped(a - side), Draped(b - side), Draped(b + side), Draped(a + side)]);
            indices.AddRange([start, start + 1, start + 2, start, start + 2, start + 3]);
        }

        return new SiteContextMesh { Points = [.. points], TriangleIndices = [.. indices], Material = new SiteContextStreetMaterial() };
    }

    private dvec3 Draped(dvec2 point) => new(point, Height(point) + StreetOffset);

    private double Height(dvec2 point) => ElevationInterpolator.InterpolateElevation(_elevation, new dvec3(point, 0)).z;

    private static dvec2 ClosestOnSegment(dvec2 p, dvec2 a, dvec2 b)
    {
        dvec2 ab = b - a;
        double lengthSquared = ab.x * ab.x + ab.y * ab.y;
        if (lengthSquared == 0)
        {
            return a;
        }

        double t = Math.Clamp(((p.x - a.x) * ab.x + (p.y - a.y) * ab.y) / lengthSquared, 0, 1);
        return a + ab * t;
    }

    private static double SignedArea(dvec2[] ring) =>
        ring.Select((p, i) => p.x * ring[(i + 1) % ring.Length].y - ring[(i + 1) % ring.Length].x * p.y).Sum() / 2;

    // Ear clipping of a simple counter-clockwise polygon.
    private static int[] Triangulate(dvec2[] ring)
    {
        var remaining = Enumerable.Range(0, ring.Length).ToList();
        var triangles = new List<int>();
        while (remaining.Count > 3)
        {
            bool clipped = false;
            for (int i = 0; i < remaining.Count && !clipped; i++)
            {
                int a = remaining[(i + remaining.Count - 1) % remaining.Count];
                int b = remaining[i];
                int c = remaining[(i + 1) % remaining.Count];
                if (Cross(ring[a], ring[b], ring[c]) <= 0 ||
                    remaining.Any(p => p != a && p != b && p != c && Inside(ring[p], ring[a], ring[b], ring[c])))
                {
                    continue;
                }

                triangles.AddRange([a, b, c]);
                remaining.RemoveAt(i);
                clipped = true;
            }

            if (!clipped)
            {
                break;
            }
        }

        if (remaining.Count == 3)
        {
            triangles.AddRange(remaining);
        }

        return [.. triangles];
    }

    private static double Cross(dvec2 a, dvec2 b, dvec2 c) => (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);

    private static bool Inside(dvec2 p, dvec2 a, dvec2 b, dvec2 c) => Cross(a, b, p) >= 0 && Cross(b, c, p) >= 0 && Cross(c, a, p) >= 0;
}
