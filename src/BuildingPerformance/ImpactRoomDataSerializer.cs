/*
 * Keeps the most recent room detection and analysis results that the engine's events deliver, and
 * on request writes them to a JSON file for an impact view. Saving pairs each analysed room with
 * its detected geometry by id and ranks the room's heating peak into an index of a five-entry
 * colour table. The output holds the flattened transforms and meshes of the rooms, an empty set of
 * section planes and the colour table. Both events must have fired before a save; otherwise the
 * save returns without writing anything.
 */
using System.Collections.Immutable;
using System.Drawing;
using System.Runtime.Versioning;
using System.Text.Json;
using Eltador.BuildingPerformance;
using GlmSharp;
using static Eltador.Localization.BuildingPerformance;
using static System.Linq.ImmutableArrayExtensions;
using static Eltador.Logging.LoggerExtensionMethods;
namespace Eltador.ViewModels.BuildingPerformance;

[SupportedOSPlatform("windows")]
public class ImpactRoomDataSerializer
{
    private record ExportedFile(dvec4[] SectionPlanes, ExportedRoom[] Rooms, float[] Colors);

    private record ExportedRoom(int RoomId, ExportedTransform Transform, ExportedParams Params, int PerformanceId);
    private record ExportedTransform(float[] RotationScale, float[] Translation);
    private record ExportedParams(float[] Vertices, uint[] Indices);

    /// <summary>
    /// Flattened RGBA table: five colours give 20 floats, with each channel scaled to 0..1 and
    /// alpha fixed at 0.3.
    /// </summary>
    private static readonly float[] ColorScale = new[] {Color.FromArgb(69, 117, 180),
            Color.FromArgb(145, 191, 219),
            Color.FromArgb(254, 224, 139),
            Color.FromArgb(244, 165, 130),
            Color.FromArgb(215, 48, 39)}
        .Select(c => new vec4(c.R / 255.0f, c.G / 255.0f, c.B / 255.0f, 0.3f))
        .SelectMany(v => v)
        .ToArray();

    private static readonly JsonSerializerOptions SerializerOptions =
        new (JsonSerializerOptions.Default) {WriteIndented = true};

    private RoomDetectionResult? _lastDetectionResult;
    private AnalysisResult? _lastAnalysisResult;

    private readonly ILogger _logger;

    /// <summary>
    /// Checks only the analysis result, yet a save also needs a detection result and writes nothing
    /// without one.
    /// </summary>
    public bool CanSerialize => _lastAnalysisResult != null;
    public ImpactRoomDataSerializer(
        ILogger logger,
        IBuildingPerformanceEngine buildingPerformanceEngine)
    {
        _logger = logger;
        // Each handler only replaces the stored result, so a save always uses the latest of each.
        buildingPerformanceEngine.RoomsDetected += OnRoomsDetected;
        buildingPerformanceEngine.AnalysisCompleted += OnAnalysisCompleted;
    }

    private void OnRoomsDetected(object? sender, BuildingPerformanceRoomDetectionEventArgs e) => _lastDetectionResult = e.Result;

    private void OnAnalysisCompleted(object? sender, BuildingPerformanceAnalysisCompletedEventArgs e) => _lastAnalysisResult = e.Result;

    public async Task SaveLatestAnalysisAsync(string filePath)
    {
        var rooms = this._lastDetectionResult?.Rooms;
        var analyzedRooms = this._lastAnalysisResult?.Rooms;
        if (analyzedRooms == null || rooms == null)
            return;

        // Detected and analysed rooms are paired by id; analysed rooms that the latest detection no
        // longer holds are left out.
        var detectedById = rooms.Value.ToDictionary(room => room.Id);
        analyzedRooms = analyzedRooms.Value.Where(room => detectedById.ContainsKey(room.Id)).ToImmutableArray();

        var exportedRooms = new ExportedRoom[analyzedRooms.Value.Length];

        // Highest usable colour index: 20 / 4 - 1 = 4.
        var colorScaleRange = ColorScale.Length / 4 - 1;
        var heatings = analyzedRooms.Value.Select(r => r.HeatingPeak).ToArray();
        // If no analysed room is left after pairing, the array is empty and Min throws, so no file
        // is written.
        var min = heatings.Min();
        var max = heatings.Max();
        for (int i = 0; i < analyzedRooms.Value.Length; i++)
        {
            var analyzedRoom = analyzedRooms.Value[i];
            // Linear bucket with truncation, for example min 10, max 30 and peak 20 give (10 / 20)
            // * 4 = 2, and peak 30 gives 4; equal peaks all get 0.
            var colorIndex = max == min ? 0 : (int)((analyzedRoom.HeatingPeak - min) / (max - min) * colorScaleRange);
            var geom = detectedById[analyzedRoom.Id].Geometry;
            var mesh = geom.Mesh;
            var tf = geom.Transform;
            // The room id written is the position in the export, not the analysed room's id, and
            // the performance id is the colour index.
            exportedRooms[i] = new ExportedRoom(
                i,
                new ExportedTransform(tf.RotationScale.Select(v => v).ToArray(),
                    tf.Translation.Select(v => v).ToArray()),
                new ExportedParams(mesh.Vertices.SelectMany(v => (float[]) v).ToArray(), mesh.Indices.ToArray()),
                colorIndex);
        }

        var data = new ExportedFile(Array.Empty<dvec4>(), exportedRooms, ColorScale);
        // FileMode.Create overwrites any existing file at this path.
        await using var fs = File.Open(filePath, FileMode.Create);
        await JsonSerializer.SerializeAsync(fs, data, SerializerOptions);
        _logger.LogInformation($"Successfully saved last impact analysis to '{filePath}'");
    }
}
