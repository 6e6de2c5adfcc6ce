using System;
using System.Collections.Generic;
using System.Linq;
using Eltador.SiteContext.DataTypes;
using Eltador.SiteContext.Elevation;

namespace Eltador.ViewModels.SiteContext;

/// <summary>
/// Contains SiteContext geometry data.
/// </summary>
[Serializable]
public struct SiteContextData
{
    /// <summary>
    /// All the geometry data excluding the terrain segments.
    /// </summary>
    public SiteContext3dData[] Geometry { get; init; }

    /// <summary>
    /// The segments of an impastor (terrain mesh of raw elevation data).
    /// </summary>
    public SiteContextTerrainSegment[] TerrainSegments { get; set; }

    /// <summary>
    /// The raw geometry data for the streets.
    /// </summary>
    public SiteContextStreetData[] RawStreetData { get; init; }

    /// <summary>
    /// The raw elevation data for the impastor to be created.
    /// </summary>
    public ElevationData ElevationData { get; init; }
    
    /// <summary>
    /// Constructs final SiteContext data points.
    /// </summary>
    /// <param name="geometry">The original collection of <see cref="SiteContext3dData"/>.</param>
    /// <param name="elevationData">Elevation data.</param>
    /// <param name="rawStreetData">Collection of raw streets.</param>
    public SiteContextData(IEnumerable<SiteContext3dData> geometry, ElevationData elevationData, IEnumerable<SiteContextStreetData> rawStreetData)
    {
        // Terrain segments are split out first so that Geometry can be built as everything else;
        // the OfType filter keeps them in their original order.
        TerrainSegments = geometry.OfType<SiteContextTerrainSegment>().ToArray();
        // Except is a set operation, so duplicate entries in geometry collapse to one and equality
        // follows the element type's Equals. The input sequence is enumerated twice, so it must
        // yield the same items each time.
        Geometry = geometry.Except(TerrainSegments).ToArray();
        ElevationData = elevationData;
        // Copied to an array so later changes to the source sequence do not reach this struct.
        RawStreetData = rawStreetData.ToArray();
    }
}
