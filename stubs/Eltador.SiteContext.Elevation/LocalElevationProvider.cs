// Replacement for the remote elevation service: builds the terrain mesh of the requested area from a small height grid shipped with
// the stubs (heights.json), or from the file that a setting names.
using System.Reflection;
using Eltador.SiteContext.DataTypes;
using Eltador.SiteContext.Geocoding;
using GlmSharp;
using Newtonsoft.Json;

namespace Eltador.SiteContext.Elevation;

public interface IElevationProvider
{
    Task<ElevationData> GetElevationMeshAsync(BoundingBox boundingBox, CancellationToken cancellationToken);
}

public sealed class LocalElevationProvider : IElevationProvider
{
    /// <summary>Number of mesh cells along each side of the requested area.</summary>
    public const int CellsPerSide = 16;

    private readonly Lazy<HeightGrid[]> _grids;

    public LocalElevationProvider(string? heightsFile = null)
    {
        _grids = new Lazy<HeightGrid[]>(() => JsonConvert.DeserializeObject<HeightGrid[]>(heightsFile is null ? ReadShippedHeights() : File.ReadAllText(heightsFile)) ?? []);
    }

    public Task<ElevationData> GetElevationMeshAsync(BoundingBox boundingBox, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var reference = new dvec2(boundingBox.Center.Longitude, boundingBox.Center.Latitude);
        double angle = boundingBox.Rotation * Math.PI / 180;
        var points = new List<dvec3>((CellsPerSide + 1) * (CellsPerSide + 1));
        for (int row = 0; row <= CellsPerSide; row++)
        {
            for (int column = 0; column <= CellsPerSide; column++)
            {
                // A grid over the rotated area, in metres relative to its centre.
                var local = new dvec2((column / (double)CellsPerSide - 0.5) * boundingBox.Size.x, (row / (double)CellsPerSide - 0.5) * boundingBox.Size.y);
                var position = new dvec2(local.x * Math.Cos(angle) - local.y * Math.Sin(angle), local.x * Math.Sin(angle) + local.y * Math.Cos(angle));
                GeocodingPoint geographic = CoordinateConverter.RelativePositionToGeographic(reference, position);
                points.Add(new dvec3(position, HeightAt(geographic)));
            }
        }

        var indices = new List<int>(CellsPerSide * CellsPerSide * 6);
        for (int row = 0; row < CellsPerSide; row++)
        {
            for (int column = 0; column < CellsPerSide; column++)
            {
                int a = row * (CellsPerSide + 1) + column;
                int b = a + 1;
                int c = a + CellsPerSide + 1;
                int d = c + 1;
                indices.AddRange([a, b, d, a, d, c]);
            }
        }

        return Task.FromResult(new ElevationData { Points = [.. points], TriangleIndices = [.. indices] });
    }

    /// <summary>The height in metres at a position: bilinear in the grid that covers it, 0 (sea level) where no grid does.</summary>
    public double HeightAt(GeocodingPoint point)
    {
        foreach (HeightGrid grid in _grids.Value)
        {
            double row = (point.Latitude - grid.South) / grid.StepDegrees;
            double column = (point.Longitude - grid.West) / grid.StepDegrees;
            if (row < 0 || column < 0 || row > grid.Rows - 1 || column > grid.Columns - 1)
            {
                continue;
            }

            int r = Math.Min((int)row, grid.Rows - 2);
            int c = Math.Min((int)column, grid.Columns - 2);
            double fr = row - r;
            double fc = column - c;
            double h00 = grid.Heights[r * grid.Columns + c];
            double h01 = grid.Heights[r * grid.Columns + c + 1];
            double h10 = grid.Heights[(r + 1) * grid.Columns + c];
            double h11 = grid.Heights[(r + 1) * grid.Columns + c + 1];
            return (h00 * (1 - fc) + h01 * fc) * (1 - fr) + (h10 * (1 - fc) + h11 * fc) * fr;
        }

        return 0;
    }

    private static string ReadShippedHeights()
    {
        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Eltador.SiteContext.Elevation/heights.json")!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private sealed class HeightGrid
    {
        public double South { get; set; }
        public double West { get; set; }
        public double StepDegrees { get; set; }
        public int Rows { get; set; }
        public int Columns { get; set; }
        /// <summary>Row by row from south to north, each row from west to east.</summary>
        public double[] Heights { get; set; } = [];
    }
}
