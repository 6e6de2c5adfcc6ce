// Replacement for the remote map-data service: reads a small OpenStreetMap XML file shipped with the stubs (area.osm), or the file
// that a setting names, and returns the buildings, streets and landmarks inside the requested area with their outlines and heights.
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;
using Eltador.SiteContext.DataTypes;
using GlmSharp;

namespace Eltador.SiteContext.OpenStreetMap;

public sealed class LocalOpenStreetMapProvider : ISiteContextProvider
{
    public const double DefaultBuildingHeight = 10;
    public const double MetresPerLevel = 3;
    public const double DefaultLandmarkHeight = 5;
    public const double PointLandmarkSize = 3;

    private readonly Lazy<XDocument> _map;

    public LocalOpenStreetMapProvider(string? osmFile = null)
    {
        _map = new Lazy<XDocument>(() => osmFile is null ? ReadShippedMap() : XDocument.Load(osmFile));
    }

    public Task<List<SiteContextPseudo3dData>> GetSiteContextInstancesAsync(MapImportConfiguration configuration, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        XElement osm = _map.Value.Root!;
        var reference = new dvec2(configuration.BoundingBox.Center.Longitude, configuration.BoundingBox.Center.Latitude);
        Dictionary<long, dvec2> nodes = osm.Elements("node").ToDictionary(
            n => (long)n.Attribute("id")!,
            n => CoordinateConverter.GeographicToRelativePosition(reference, (double)n.Attribute("lat")!, (double)n.Attribute("lon")!, 0).xy);

        var result = new List<SiteContextPseudo3dData>();
        GeometrySelections selection = configuration.GeometrySelection;
        foreach (XElement way in osm.Elements("way"))
        {
            cancellationToken.ThrowIfCancellationRequested();
            Dictionary<string, string> tags = Tags(way);
            dvec2[] points = way.Elements("nd").Select(nd => nodes[(long)nd.Attribute("ref")!]).ToArray();
            if (points.Length < 2 || !configuration.BoundingBox.Contains(Centre(points)))
            {
                continue;
            }

            long id = (long)way.Attribute("id")!;
            if (LandmarkTypeOf(tags) is { } landmarkType)
            {
                if (selection.HasFlag(GeometrySelections.Buildings))
                {
                    result.Add(Landmark(id, tags, landmarkType, Outline(points)));
                }
            }
            else if (tags.ContainsKey("building"))
            {
                if (selection.HasFlag(GeometrySelections.Buildings))
                {
                    result.Add(new SiteContextBuildingData
                    {
                        MetaData = new SiteContextBuildingMetaData
                        {
                            Id = id,
                            Name = tags.GetValueOrDefault("name"),
                            NameTranslations = Translations(tags),
                            HouseNumber = tags.GetValueOrDefault("addr:housenumber"),
                            Street = tags.GetValueOrDefault("addr:street"),
                            Height = BuildingHeight(tags),
                        },
                        Points = Outline(points),
                        Height = BuildingHeight(tags),
                    });
                }
            }
            else if (tags.TryGetValue("highway", out string? highway) && selection.HasFlag(GeometrySelections.Streets))
            {
                result.Add(new SiteContextStreetData
                {
                    MetaData = new SiteContextStreetMetaData
                    {
                        Id = id,
                        Name = tags.GetValueOrDefault("name") ?? string.Empty,
                        NameTranslations = Translations(tags),
                        Width = Number(tags, "width") ?? StreetWidth(highway),
                    },
                    Points = points,
                });
            }
        }

        foreach (XElement node in osm.Elements("node"))
        {
            Dictionary<string, string> tags = Tags(node);
            dvec2 position = nodes[(long)node.Attribute("id")!];
            if (LandmarkTypeOf(tags) is { } landmarkType && selection.HasFlag(GeometrySelections.Buildings) && configuration.BoundingBox.Contains(position))
            {
                double half = PointLandmarkSize / 2;
                dvec2[] square = [position + new dvec2(-half, -half), position + new dvec2(half, -half), position + new dvec2(half, half), position + new dvec2(-half, half)];
                result.Add(Landmark((long)node.Attribute("id")!, tags, landmarkType, square));
            }
        }

        return Task.FromResult(result);
    }

    public static LandmarkType? LandmarkTypeOf(IReadOnlyDictionary<string, string> tags)
    {
        if (tags.GetValueOrDefault("amenity") == "fountain")
        {
            return LandmarkType.Fountain;
        }

        if (tags.GetValueOrDefault("tourism") == "artwork" && tags.GetValueOrDefault("artwork_type") == "statue")
        {
            return LandmarkType.Statue;
        }

        return tags.GetValueOrDefault("historic") switch
        {
            "monument" => LandmarkType.Monument,
            "memorial" => LandmarkType.Memorial,
            "archaeological_site" => LandmarkType.ArchaeologicalSite,
            "ruins" => LandmarkType.Ruin,
            "statue" => LandmarkType.Statue,
            _ => null,
        };
    }

    public static double BuildingHeight(IReadOnlyDictionary<string, string> tags) =>
        Number(tags, "height") ?? (Number(tags, "building:levels") is { } levels ? levels * MetresPerLevel : DefaultBuildingHeight);

    public static double StreetWidth(string highway) => highway switch
    {
        "motorway" or "trunk" or "primary" => 12,
        "secondary" or "tertiary" => 9,
        "residential" or "unclassified" or "service" or "living_street" => 6,
        _ => 3,
    };

    private static SiteContextLandmarkData Landmark(long id, Dictionary<string, string> tags, LandmarkType type, dvec2[] outline) => new()
    {
        MetaData = new SiteContextLandmarkMetaData { Id = id, Name = tags.GetValueOrDefault("name"), NameTranslations = Translations(tags), LandmarkType = type },
        Points = outline,
        Height = Number(tags, "height") ?? DefaultLandmarkHeight,
    };

    private static Dictionary<string, string> Tags(XElement element) =>
        element.Elements("tag").ToDictionary(t => (string)t.Attribute("k")!, t => (string)t.Attribute("v")!);

    private static Dictionary<CultureInfo, string>? Translations(Dictionary<string, string> tags)
    {
        var translations = tags.Where(t => t.Key.StartsWith("name:", StringComparison.Ordinal))
            .ToDictionary(t => CultureInfo.GetCultureInfo(t.Key["name:".Length..]), t => t.Value);
        return translations.Count == 0 ? null : translations;
    }

    private static double? Number(IReadOnlyDictionary<string, string> tags, string key) =>
        tags.TryGetValue(key, out string? text) && double.TryParse(text.Replace(" m", string.Empty), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : null;

    // A closed way repeats its first node at the end; the outline lists each corner once.
    private static dvec2[] Outline(dvec2[] points) => points.Length > 3 && points[0] == points[^1] ? points[..^1] : points;

    private static dvec2 Centre(dvec2[] points) => points.Aggregate((a, b) => a + b) / points.Length;

    private static XDocument ReadShippedMap()
    {
        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Eltador.SiteContext.OpenStreetMap/area.osm")!;
        return XDocument.Load(stream);
    }
}
