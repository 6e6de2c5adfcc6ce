// Stand-in for the maker's building-performance analysis engine ("Impact"): detects one room per closed horizontal outline per floor of the CAD world snapshot, keeps room names and types, and computes a monthly heat-balance analysis from the rooms and the building settings.
using System.Collections.Immutable;
using Eltador.BuildingPerformance.RoomDetection;
using Eltador.RendererApi;
using Eltador.Cad.FlatWorld;
using GlmSharp;

namespace Eltador.BuildingPerformance;

public sealed class LocalBuildingPerformanceDriver : IBuildingPerformanceDriver
{
    // Detection parameters (the scene is Y-up, in metres).
    private const double MinUpwardNormal = 0.99;
    private const double SurfaceTolerance = 0.01;
    private const double FloorTolerance = 0.5;
    private const double BuildingGap = 0.5;
    private const double MinRoomArea = 1.0;
    private const double DefaultStoreyHeight = 3.0;
    private const double MaxModelExtent = 2000.0;
    private const int MaxTriangles = 5_000_000;

    // Analysis parameters.
    private const double HeatingSetpoint = 20.0;
    private const double CoolingSetpoint = 26.0;
    private const double ExteriorWallShare = 0.5;
    private const double WindowShare = 0.25;
    private const double GlazingSolarFactor = 0.5;
    private const double AirChangesPerHour = 0.5;
    private const double AirHeatCapacity = 0.34; // Wh/(m³·K)
    private const double GainUtilisation = 0.9;
    private const double HeatingCapacity = 70.0; // W/m²
    private const double CoolingCapacity = 70.0; // W/m²
    private const double BoilerEfficiency = 0.9;
    private const double CoolingCop = 3.0;
    private const double FuelEmissionFactor = 0.2; // kg CO₂/kWh
    private const double ElectricityEmissionFactor = 0.4; // kg CO₂/kWh
    private const double HoursPerMonth = 8760.0 / 12.0;
    private static readonly double[] BenchmarkDecileShares = [0.45, 0.55, 0.65, 0.75, 0.85, 1.0, 1.15, 1.3, 1.5, 1.8];

    private readonly object _sync = new();
    private readonly Dictionary<RoomId, RoomConfigUpdate> _configs = new();
    private readonly Dictionary<string, int> _roomIdsByKey = new();
    private int _nextRoomId = 1;
    private RoomDetectionResult? _lastDetection;

    public event EventHandler<ImmutableArray<RoomConfigUpdate>>? RoomConfigsChanged;

    public bool RoomDetectionRunRequired
    {
        get
        {
            lock (_sync)
                return _lastDetection is null;
        }
    }

    public Task<RoomDetectionResult> DetectRoomsAsync(FlatWorldSnapshot snapshot, IProgress<double> progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        return Task.Run(() => Detect(snapshot, progress, cancellationToken), cancellationToken);
    }

    public Task<AnalysisResult> RunAnalysisAsync(BuildingPerformanceSettings settings, IProgress<double> progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        RoomDetectionResult detection;
        lock (_sync)
            detection = _lastDetection ?? throw new InvalidOperationException("Rooms must be detected before the analysis.");

        return Task.Run(() => Analyze(detection, settings, progress, cancellationToken), cancellationToken);
    }

    public Task UpdateRoomConfigsAsync(ImmutableArray<RoomConfigUpdate> updates, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var changed = ImmutableArray.CreateBuilder<RoomConfigUpdate>();
        lock (_sync)
        {
            foreach (var update in updates.IsDefault ? [] : updates)
            {
                if (_configs.TryGetValue(update.Id, out var existing) && existing == update)
                    continue;

                _configs[update.Id] = update;
                changed.Add(update);
            }

            // The rooms of the last detection take the new configurations, so the next analysis uses them.
            if (changed.Count > 0 && _lastDetection is { } detection)
                _lastDetection = detection with { Rooms = [.. detection.Rooms.Select(ApplyConfig)] };
        }

        if (changed.Count > 0)
            RoomConfigsChanged?.Invoke(this, changed.ToImmutable());

        return Task.CompletedTask;
    }

    private DetectedRoom ApplyConfig(DetectedRoom room)
    {
        if (!_configs.TryGetValue(room.Id, out var config))
            return room;

        return room with { Name = string.IsNullOrEmpty(config.Name) ? room.Name : config.Name, Type = config.Type };
    }

    #region Room detection

    private sealed class Outline
    {
        public required double Elevation { get; init; }
        public required List<(dvec3 A, dvec3 B, dvec3 C)> Triangles { get; init; }
        public required List<(dvec3 From, dvec3 To)> Boundary { get; init; }
        public double Area { get; init; }
        public double Perimeter { get; init; }
        public double CenterX { get; init; }
        public double CenterZ { get; init; }
        public double MinX { get; init; }
        public double MaxX { get; init; }
        public double MinZ { get; init; }
        public double MaxZ { get; init; }
    }

    private RoomDetectionResult Detect(FlatWorldSnapshot snapshot, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        var outlines = new List<Outline>();
        var instances = snapshot.Instances.OrderBy(kv => kv.Key.Value).Select(kv => kv.Value).ToList();
        var triangleCount = 0;

        for (var i = 0; i < instances.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var instance = instances[i];

            if (instance.FamilyClass is FamilyClass.Asset or FamilyClass.Foliage or FamilyClass.Furniture or FamilyClass.SiteContext)
                continue;

            if (!snapshot.Contents.TryGetValue(instance.Content, out var content) || content is not FlatWorldGeometry geometry)
                continue;

            foreach (var face in geometry.Faces)
            {
                var points = face.Points.Select(p => Transform(instance.Transformation, p)).ToArray();
                var upward = new List<(dvec3 A, dvec3 B, dvec3 C)>();

                for (var t = 0; t + 2 < face.TriangleIndices.Length; t += 3)
                {
                    if (++triangleCount > MaxTriangles)
                        throw new ProjectTooBigException($"The model has more than {MaxTriangles} triangles.");

                    int ia = face.TriangleIndices[t], ib = face.TriangleIndices[t + 1], ic = face.TriangleIndices[t + 2];
                    if ((uint)ia >= points.Length || (uint)ib >= points.Length || (uint)ic >= points.Length)
                        continue;

                    var (a, b, c) = (points[ia], points[ib], points[ic]);
                    var normal = Cross(b - a, c - a);
                    var length = Length(normal);
                    if (length < 1e-9 || normal.y / length < MinUpwardNormal)
                        continue;

                    upward.Add((a, b, c));
                }

                outlines.AddRange(SplitIntoOutlines(upward).Where(o => o.Area >= MinRoomArea));
            }

            progress?.Report(0.8 * (i + 1) / instances.Count);
        }

        if (outlines.Count > 0)
        {
            var extent = Math.Max(outlines.Max(o => o.MaxX) - outlines.Min(o => o.MinX), outlines.Max(o => o.MaxZ) - outlines.Min(o => o.MinZ));
            if (extent > MaxModelExtent)
                throw new ProjectTooBigException($"The model extends over {extent:0} m; at most {MaxModelExtent:0} m can be analysed.");
        }

        cancellationToken.ThrowIfCancellationRequested();
        var result = BuildResult(outlines);
        progress?.Report(1.0);

        lock (_sync)
        {
            result = result with { Rooms = [.. result.Rooms.Select(ApplyConfig)] };
            _lastDetection = result;
        }

        return result;
    }

    private RoomDetectionResult BuildResult(List<Outline> outlines)
    {
        // Buildings: outlines whose footprints overlap (or nearly touch) belong to one building.
        var parent = Enumerable.Range(0, outlines.Count).ToArray();
        int Find(int x) => parent[x] == x ? x : parent[x] = Find(parent[x]);
        for (var i = 0; i < outlines.Count; i++)
            for (var j = i + 1; j < outlines.Count; j++)
            {
                var (a, b) = (outlines[i], outlines[j]);
                if (a.MinX - BuildingGap <= b.MaxX && b.MinX - BuildingGap <= a.MaxX && a.MinZ - BuildingGap <= b.MaxZ && b.MinZ - BuildingGap <= a.MaxZ)
                    parent[Find(i)] = Find(j);
            }

        var clusters = Enumerable.Range(0, outlines.Count)
            .GroupBy(Find)
            .Select(g => g.Select(i => outlines[i]).ToList())
            .OrderBy(c => c.Min(o => o.MinX)).ThenBy(c => c.Min(o => o.MinZ))
            .ToList();

        var rooms = ImmutableArray.CreateBuilder<DetectedRoom>();
        var floors = ImmutableArray.CreateBuilder<DetectedFloor>();
        var buildings = ImmutableArray.CreateBuilder<DetectedBuilding>();

        foreach (var cluster in clusters)
        {
            var buildingIndex = buildings.Count;

            // Floors: outlines within the floor tolerance above the lowest one of a storey share it.
            var storeys = new List<List<Outline>>();
            foreach (var outline in cluster.OrderBy(o => o.Elevation))
            {
                if (storeys.Count == 0 || outline.Elevation - storeys[^1][0].Elevation > FloorTolerance)
                    storeys.Add([]);
                storeys[^1].Add(outline);
            }

            var buildingRooms = new List<DetectedRoom>();
            for (var level = 0; level < storeys.Count; level++)
            {
                var elevation = storeys[level][0].Elevation;
                var height = level + 1 < storeys.Count
                    ? storeys[level + 1][0].Elevation - elevation
                    : level > 0 ? elevation - storeys[level - 1][0].Elevation : DefaultStoreyHeight;

                var floorIndex = floors.Count;
                var floorRooms = storeys[level]
                    .OrderBy(o => o.CenterX).ThenBy(o => o.CenterZ)
                    .Select(o => new DetectedRoom
                    {
                        Id = GetRoomId(o),
                        BuildingIndex = buildingIndex,
                        FloorIndex = floorIndex,
                        Area = o.Area,
                        Height = height,
                        Perimeter = o.Perimeter,
                        Geometry = BuildGeometry(o, height),
                    })
                    .ToList();

                floors.Add(new DetectedFloor
                {
                    BuildingIndex = buildingIndex,
                    Level = level,
                    Elevation = elevation,
                    Height = height,
                    Area = floorRooms.Sum(r => r.Area),
                });
                buildingRooms.AddRange(floorRooms);
            }

            buildings.Add(new DetectedBuilding { Id = buildingRooms.Min(r => r.Id.Id), Area = buildingRooms.Sum(r => r.Area) });
            rooms.AddRange(buildingRooms);
        }

        return new RoomDetectionResult(rooms.ToImmutable(), floors.ToImmutable(), buildings.ToImmutable());
    }

    /// <summary>The same outline (elevation, centre and area) keeps its id across detections.</summary>
    private RoomId GetRoomId(Outline outline)
    {
        var key = FormattableString.Invariant($"{outline.Elevation:0.00}|{outline.CenterX:0.00}|{outline.CenterZ:0.00}|{outline.Area:0.0}");
        lock (_sync)
        {
            if (!_roomIdsByKey.TryGetValue(key, out var id))
                _roomIdsByKey[key] = id = _nextRoomId++;
            return new RoomId(id);
        }
    }

    /// <summary>Splits upward triangles into connected outlines at one elevation each.</summary>
    private static IEnumerable<Outline> SplitIntoOutlines(List<(dvec3 A, dvec3 B, dvec3 C)> triangles)
    {
        foreach (var level in triangles.GroupBy(t => Math.Round((t.A.y + t.B.y + t.C.y) / 3 / SurfaceTolerance)))
        {
            var tris = level.ToList();
            var parent = Enumerable.Range(0, tris.Count).ToArray();
            int Find(int x) => parent[x] == x ? x : parent[x] = Find(parent[x]);

            var edgeOwners = new Dictionary<((long, long), (long, long)), int>();
            for (var i = 0; i < tris.Count; i++)
            {
                foreach (var (p, q) in Edges(tris[i]))
                {
                    var key = EdgeKey(p, q);
                    if (edgeOwners.TryGetValue(key, out var other))
                        parent[Find(i)] = Find(other);
                    else
                        edgeOwners[key] = i;
                }
            }

            foreach (var component in Enumerable.Range(0, tris.Count).GroupBy(Find))
            {
                var parts = component.Select(i => tris[i]).ToList();
                var edgeUse = new Dictionary<((long, long), (long, long)), (int Count, dvec3 From, dvec3 To)>();
                foreach (var tri in parts)
                    foreach (var (p, q) in Edges(tri))
                    {
                        var key = EdgeKey(p, q);
                        edgeUse[key] = edgeUse.TryGetValue(key, out var use) ? (use.Count + 1, use.From, use.To) : (1, p, q);
                    }

                var boundary = edgeUse.Values.Where(e => e.Count == 1).Select(e => (e.From, e.To)).ToList();
                double area = 0, cx = 0, cz = 0;
                foreach (var (a, b, c) in parts)
                {
                    var triangleArea = Length(Cross(b - a, c - a)) / 2;
                    area += triangleArea;
                    cx += triangleArea * (a.x + b.x + c.x) / 3;
                    cz += triangleArea * (a.z + b.z + c.z) / 3;
                }

                var allPoints = parts.SelectMany(t => new[] { t.A, t.B, t.C }).ToList();
                yield return new Outline
                {
                    Elevation = allPoints.Average(p => p.y),
                    Triangles = parts,
                    Boundary = boundary,
                    Area = area,
                    Perimeter = boundary.Sum(e => Length(e.To - e.From)),
                    CenterX = area > 0 ? cx / area : allPoints.Average(p => p.x),
                    CenterZ = area > 0 ? cz / area : allPoints.Average(p => p.z),
                    MinX = allPoints.Min(p => p.x),
                    MaxX = allPoints.Max(p => p.x),
                    MinZ = allPoints.Min(p => p.z),
                    MaxZ = allPoints.Max(p => p.z),
                };
            }
        }
    }

    /// <summary>The room volume: the outline extruded by the storey height, relative to the outline's centre on the floor.</summary>
    private static RoomGeometry BuildGeometry(Outline outline, double height)
    {
        var origin = new dvec3(outline.CenterX, outline.Elevation, outline.CenterZ);
        var vertices = ImmutableArray.CreateBuilder<vec3>();
        var indices = ImmutableArray.CreateBuilder<uint>();

        vec3 Local(dvec3 p, double up) => new((float)(p.x - origin.x), (float)(p.y - origin.y + up), (float)(p.z - origin.z));

        void AddTriangle(vec3 a, vec3 b, vec3 c)
        {
            var start = (uint)vertices.Count;
            vertices.Add(a);
            vertices.Add(b);
            vertices.Add(c);
            indices.Add(start);
            indices.Add(start + 1);
            indices.Add(start + 2);
        }

        foreach (var (a, b, c) in outline.Triangles)
        {
            AddTriangle(Local(a, 0), Local(c, 0), Local(b, 0)); // floor, facing down
            AddTriangle(Local(a, height), Local(b, height), Local(c, height)); // ceiling, facing up
        }

        foreach (var (from, to) in outline.Boundary)
        {
            AddTriangle(Local(from, 0), Local(to, 0), Local(to, height));
            AddTriangle(Local(from, 0), Local(to, height), Local(from, height));
        }

        return new RoomGeometry(
            new RoomTransformation(new vec3((float)origin.x, (float)origin.y, (float)origin.z), mat3.Identity),
            new RoomMesh(vertices.ToImmutable(), indices.ToImmutable()));
    }

    private static IEnumerable<(dvec3, dvec3)> Edges((dvec3 A, dvec3 B, dvec3 C) t) => [(t.A, t.B), (t.B, t.C), (t.C, t.A)];

    private static ((long, long), (long, long)) EdgeKey(dvec3 p, dvec3 q)
    {
        var a = (Quantize(p.x), Quantize(p.z));
        var b = (Quantize(q.x), Quantize(q.z));
        return a.CompareTo(b) <= 0 ? (a, b) : (b, a);
    }

    private static long Quantize(double value) => (long)Math.Round(value * 1000);

    private static dvec3 Transform(dmat4 m, vec3 p)
    {
        var v = m * new dvec4(p.x, p.y, p.z, 1.0);
        return new dvec3(v.x, v.y, v.z);
    }

    private static dvec3 Cross(dvec3 a, dvec3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

    private static double Length(dvec3 v) => Math.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z);

    #endregion

    #region Analysis

    /// <summary>Internal loads of a room type: densities in W/m², hot water in kWh/(m²·a), and daily operating hours.</summary>
    private readonly record struct RoomLoads(double Lighting, double Equipment, double People, double HotWater, double HoursPerDay)
    {
        public double Total => Lighting + Equipment + People;
    }

    private static RoomLoads GetLoads(RoomType? type) => type switch
    {
        RoomType.AtriumOrLobby => new(8, 2, 3, 0.5, 12),
        RoomType.Auditorium => new(10, 3, 25, 1, 6),
        RoomType.BankSaloon => new(11, 10, 8, 1, 10),
        RoomType.Bathroom => new(8, 1, 2, 30, 4),
        RoomType.Bedroom => new(5, 2, 3, 5, 10),
        RoomType.Classroom => new(10, 5, 20, 3, 8),
        RoomType.Corridor => new(5, 0, 1, 0, 12),
        RoomType.DiningArea => new(10, 2, 15, 8, 6),
        RoomType.Dormitory => new(6, 3, 6, 10, 12),
        RoomType.DressingRoom => new(8, 1, 5, 5, 6),
        RoomType.ExaminationRoom => new(12, 10, 8, 5, 10),
        RoomType.ExhibitionSpace => new(14, 2, 5, 0.5, 10),
        RoomType.FitnessCenter => new(10, 5, 15, 20, 12),
        RoomType.FoodPreparationArea => new(14, 40, 8, 25, 10),
        RoomType.GuestRoom => new(7, 4, 4, 15, 12),
        RoomType.InternalParking => new(3, 0, 0, 0, 14),
        RoomType.Kitchen => new(10, 25, 5, 15, 4),
        RoomType.Laboratory => new(14, 25, 6, 5, 10),
        RoomType.LaundryRoom => new(8, 20, 2, 20, 6),
        RoomType.Library => new(11, 4, 6, 0.5, 10),
        RoomType.LivingRoom => new(6, 4, 4, 2, 8),
        RoomType.Lounge => new(8, 3, 8, 1, 8),
        RoomType.MechanicalRoom => new(5, 30, 0, 0, 24),
        RoomType.MeetingRoom => new(10, 6, 18, 1, 6),
        RoomType.OpenPlanLivingKitchen => new(7, 10, 5, 8, 8),
        RoomType.OpenPlanOffice => new(9, 12, 8, 2, 10),
        RoomType.OperatingRoom => new(25, 30, 10, 10, 12),
        RoomType.PatientRoom => new(8, 5, 5, 15, 24),
        RoomType.Pharmacy => new(12, 6, 6, 2, 10),
        RoomType.PrivateOffice => new(9, 12, 7, 2, 10),
        RoomType.ReligiousFacility => new(10, 1, 15, 0.5, 4),
        RoomType.Restroom => new(8, 1, 3, 10, 12),
        RoomType.RetailSpace => new(15, 5, 8, 1, 12),
        RoomType.SportArena => new(12, 2, 10, 10, 10),
        RoomType.Stairwell => new(4, 0, 0, 0, 12),
        RoomType.StorageRoom => new(4, 1, 0, 0, 4),
        RoomType.Workshop => new(12, 20, 6, 3, 9),
        _ => new(8, 5, 5, 3, 10),
    };

    /// <summary>Operating days per week and the median energy use intensity (kWh/m²·a) of comparable buildings.</summary>
    private static (double DaysPerWeek, double MedianIntensity) GetBuildingProfile(BuildingType type) => type switch
    {
        BuildingType.SingleFamilyResidential => (7, 120),
        BuildingType.MultiFamilyResidential => (7, 110),
        BuildingType.Office => (5, 150),
        BuildingType.Education => (5, 130),
        BuildingType.Healthcare => (7, 300),
        BuildingType.Hotel => (7, 220),
        BuildingType.Retail => (6, 200),
        BuildingType.Restaurant => (7, 450),
        BuildingType.Warehouse => (6, 80),
        BuildingType.Industrial => (5, 200),
        BuildingType.Assembly => (5, 160),
        _ => (6, 160),
    };

    private sealed record RoomFigures(
        AnalyzedRoom Room,
        double Area,
        double HeatingDelivered,
        double CoolingDelivered,
        double HotWater,
        double Lighting,
        double Equipment);

    private static AnalysisResult Analyze(RoomDetectionResult detection, BuildingPerformanceSettings settings, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        if (detection.Rooms.IsDefaultOrEmpty)
            throw new RoomGeometryException("No rooms were detected in the model.");

        var absLatitude = Math.Min(90, Math.Abs(settings.GeoLocation.Latitude));
        var southern = settings.GeoLocation.Latitude < 0;
        var meanTemperature = 30 - 0.45 * absLatitude;
        var amplitude = 2 + 0.25 * absLatitude;
        var horizontalIrradiance = Math.Max(800, 2200 - 22 * absLatitude); // kWh/(m²·a)
        var orientation = settings.Rotation is { } rotation ? 1 + 0.1 * Math.Cos(rotation * Math.PI / 180) : 1.0;
        var (daysPerWeek, medianIntensity) = GetBuildingProfile(settings.BuildingType);

        var year = Math.Max(settings.YearOfConstruction, settings.YearOfLastRenovation ?? settings.YearOfConstruction);
        var uWall = Math.Clamp(1.6 - 0.028 * (year - 1950), 0.18, 1.6);
        var uWindow = Math.Clamp(5.0 - 0.06 * (year - 1950), 0.9, 5.0);

        var monthlyTemperature = new double[12];
        var monthlySolarShare = new double[12];
        for (var k = 0; k < 12; k++)
        {
            // Coldest month is January in the north and July in the south.
            var season = Math.Cos(2 * Math.PI * k / 12) * (southern ? -1 : 1);
            monthlyTemperature[k] = meanTemperature - amplitude * season;
            monthlySolarShare[k] = (1 - (0.3 + 0.6 * absLatitude / 90) * season) / 12;
        }

        var topLevels = detection.Floors.GroupBy(f => f.BuildingIndex).ToDictionary(g => g.Key, g => g.Max(f => f.Level));
        var figures = new List<RoomFigures>(detection.Rooms.Length);

        for (var i = 0; i < detection.Rooms.Length; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var room = detection.Rooms[i];
            var floor = room.FloorIndex >= 0 && room.FloorIndex < detection.Floors.Length ? detection.Floors[room.FloorIndex] : null;
            var loads = GetLoads(room.Type);
            var area = room.Area;
            var height = room.Height > 0 ? room.Height : DefaultStoreyHeight;

            var wallArea = room.Perimeter * height * ExteriorWallShare;
            var windowArea = wallArea * WindowShare;
            var roofArea = floor is not null && topLevels.TryGetValue(room.BuildingIndex, out var top) && floor.Level == top ? area : 0;
            var groundArea = floor is { Level: 0 } ? area : 0;
            var heatLoss = uWall * (wallArea - windowArea) + uWindow * windowArea + 0.8 * uWall * roofArea + 0.6 * uWall * groundArea
                + AirHeatCapacity * AirChangesPerHour * area * height; // W/K
            heatLoss = Math.Max(heatLoss, 1e-3);

            var occupancy = loads.HoursPerDay / 24 * daysPerWeek / 7;
            var occupiedGains = loads.Total * area; // W while in use
            var annualSolar = windowArea * GlazingSolarFactor * 0.55 * horizontalIrradiance * orientation; // kWh

            double heating = 0, cooling = 0, internalGains = 0, tooHot = 0, tooCold = 0;
            for (var k = 0; k < 12; k++)
            {
                var outdoor = monthlyTemperature[k];
                var solar = annualSolar * monthlySolarShare[k];
                var internalEnergy = occupiedGains * occupancy * HoursPerMonth / 1000;
                var gains = solar + internalEnergy;
                internalGains += internalEnergy;

                heating += Math.Max(0, heatLoss * (HeatingSetpoint - outdoor) * HoursPerMonth / 1000 - GainUtilisation * gains);
                cooling += Math.Max(0, gains - heatLoss * (CoolingSetpoint - outdoor) * HoursPerMonth / 1000);

                // Occupied hours out of the comfort band: the outdoor temperature swings ±5 K a day, and the room
                // leaves the band when the load exceeds the heating or cooling capacity.
                var solarPower = solar * 1000 / (HoursPerMonth / 2);
                var (hot, cold) = OutOfBandShares(outdoor, 5, heatLoss, occupiedGains + solarPower, area);
                tooHot += hot / 12;
                tooCold += cold / 12;
            }

            var hottestDay = meanTemperature + amplitude + 4;
            var coldestDay = meanTemperature - amplitude - 6;
            var solarPeak = windowArea * GlazingSolarFactor * (300 + 3 * (90 - absLatitude)) * orientation; // W
            var (hotDayHot, hotDayCold) = OutOfBandShares(hottestDay, 6, heatLoss, occupiedGains + solarPeak, area);
            var (coldDayHot, coldDayCold) = OutOfBandShares(coldestDay, 4, heatLoss, occupiedGains, area);

            var analyzedRoom = new AnalyzedRoom
            {
                Id = room.Id,
                AnnualHeatingEnergy = heating,
                AnnualCoolingEnergy = cooling,
                HeatingPeak = heatLoss * (HeatingSetpoint - (coldestDay - 4)) / 1000,
                CoolingPeak = Math.Max(0, occupiedGains + solarPeak + heatLoss * (hottestDay + 6 - CoolingSetpoint)) / 1000,
                SolarGains = annualSolar,
                InternalGains = internalGains,
                AnnualComfort = Comfort(tooCold, tooHot),
                HottestDayComfort = Comfort(hotDayCold, hotDayHot),
                ColdestDayComfort = Comfort(coldDayCold, coldDayHot),
            };

            var operatingHours = loads.HoursPerDay * daysPerWeek * 52;
            figures.Add(new RoomFigures(
                analyzedRoom,
                area,
                heating / BoilerEfficiency,
                cooling / CoolingCop,
                loads.HotWater * area * daysPerWeek / 7 / BoilerEfficiency,
                loads.Lighting * area * operatingHours / 1000,
                loads.Equipment * area * operatingHours / 1000));

            progress?.Report((i + 1.0) / detection.Rooms.Length);
        }

        var climateFactor = Math.Clamp(0.7 + 0.6 * absLatitude / 60, 0.7, 1.5);
        var deciles = BenchmarkDecileShares.Select(s => s * medianIntensity * climateFactor).ToImmutableArray();

        var buildings = ImmutableArray.CreateBuilder<AnalyzedBuilding>(detection.Buildings.Length);
        for (var b = 0; b < detection.Buildings.Length; b++)
        {
            var own = figures.Where((_, r) => detection.Rooms[r].BuildingIndex == b).ToList();
            var (heatingPeak, coolingPeak, carbon, intensity, endUse) = Summarize(own, deciles);
            buildings.Add(new AnalyzedBuilding
            {
                Id = detection.Buildings[b].Id,
                HeatingPeak = heatingPeak,
                CoolingPeak = coolingPeak,
                CarbonEmission = carbon,
                EnergyUseIntensity = intensity,
                EnergyEndUse = endUse,
            });
        }

        var (worldHeatingPeak, worldCoolingPeak, worldCarbon, worldIntensity, worldEndUse) = Summarize(figures, deciles);
        var world = new AnalyzedWorld
        {
            HeatingPeak = worldHeatingPeak,
            CoolingPeak = worldCoolingPeak,
            CarbonEmission = worldCarbon,
            EnergyUseIntensity = worldIntensity,
            EnergyEndUse = worldEndUse,
        };

        return new AnalysisResult(world, buildings.ToImmutable(), [.. figures.Select(f => f.Room)]);
    }

    private static (double HeatingPeak, double CoolingPeak, double Carbon, ValueWithBenchmarks Intensity, EnergyEndUse EndUse) Summarize(
        List<RoomFigures> figures, ImmutableArray<double> deciles)
    {
        var endUse = new EnergyEndUse
        {
            TotalHeating = figures.Sum(f => f.HeatingDelivered),
            TotalCooling = figures.Sum(f => f.CoolingDelivered),
            TotalHotWater = figures.Sum(f => f.HotWater),
            TotalLighting = figures.Sum(f => f.Lighting),
            TotalEquipment = figures.Sum(f => f.Equipment),
        };

        var area = figures.Sum(f => f.Area);
        var carbon = (endUse.TotalHeating + endUse.TotalHotWater) * FuelEmissionFactor
            + (endUse.TotalCooling + endUse.TotalLighting + endUse.TotalEquipment) * ElectricityEmissionFactor;

        return (
            figures.Sum(f => f.Room.HeatingPeak),
            figures.Sum(f => f.Room.CoolingPeak),
            carbon,
            new ValueWithBenchmarks(area > 0 ? endUse.Total / area : 0, deciles),
            endUse);
    }

    /// <summary>Shares of the hours of a day swinging ±<paramref name="swing"/> around <paramref name="outdoor"/> in which the room is too hot or too cold.</summary>
    private static (double TooHot, double TooCold) OutOfBandShares(double outdoor, double swing, double heatLoss, double gains, double area)
    {
        // Above this outdoor temperature the cooling capacity no longer holds the cooling setpoint.
        var hotLimit = CoolingSetpoint + (CoolingCapacity * area - gains) / heatLoss;
        // Below this one the heating capacity (helped by the gains) no longer holds the heating setpoint.
        var coldLimit = HeatingSetpoint - (HeatingCapacity * area + gains) / heatLoss;

        var tooHot = Math.Clamp((outdoor + swing - hotLimit) / (2 * swing), 0, 1);
        var tooCold = Math.Clamp((coldLimit - (outdoor - swing)) / (2 * swing), 0, 1);
        return (tooHot, Math.Min(tooCold, 1 - tooHot));
    }

    private static ComfortEvaluation Comfort(double tooCold, double tooHot)
    {
        tooCold = Math.Clamp(tooCold, 0, 1);
        tooHot = Math.Clamp(tooHot, 0, 1 - tooCold);
        return new ComfortEvaluation(tooCold, 1 - tooCold - tooHot, tooHot);
    }

    #endregion
}
