namespace Eltador.ViewModels.SiteContext
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using Progress;
    using GlmSharp;
    using Eltador.SiteContext;
    using Eltador.SiteContext.Elevation;
    using Eltador.SiteContext.DataTypes;
    using Eltador.SiteContext.Geocoding;

    /// <summary>
    /// Used to internally downliad the ElevationData and Buildings that are on the Mapbox
    /// </summary>
    public sealed class SiteContextDownloader
    {
        private readonly IElevationProvider _elevationProvider;
        private readonly ISiteContextProvider _siteContextProvider;

        public SiteContextDownloader(IElevationProvider elevationProvider, ISiteContextProvider siteContextProvider)
        {
            _elevationProvider = elevationProvider;
            _siteContextProvider = siteContextProvider;
        }

        /// <summary>
        /// Gets the Elevation Data and SiteContext for a given region
        /// </summary>
        /// <param name="mapImportConfiguration">It contains the importable offline map snippet</param>
        /// <param name="cancellationToken">Used to stop the task if cancel is pressed</param>
        /// <returns>ElevationData will be wrapped with its respective siteContextData</returns>
        public async Task<(ElevationData Elevation, List<SiteContextPseudo3dData> SiteContextData)> ImportAsync(MapImportConfiguration mapImportConfiguration, IProgressInfo progressInfo, CancellationToken cancellationToken)
        {
            // Starts as an empty mesh so callers get valid, non-null arrays when topography is not
            // selected.
            var elevation = new ElevationData()
            {
                Points = Array.Empty<dvec3>(),
                TriangleIndices = Array.Empty<int>()
            };

            if (mapImportConfiguration.GeometrySelection.HasFlag(GeometrySelections.Topography))
            {
                try
                {
                    // Only runs when the Topography flag is set; otherwise the empty mesh above is
                    // returned.
                    elevation = await _elevationProvider.GetElevationMeshAsync(mapImportConfiguration.BoundingBox, cancellationToken);
                }
                catch (OperationCanceledException e)
                    when (e.CancellationToken == cancellationToken)
                {
                    // Cancellation from our own token is passed through unchanged so callers can
                    // tell a user cancel from a failure.
                    throw;
                }
                catch (Exception e)
                {
                    // Any other failure, including a cancellation raised by a different token, is
                    // wrapped so callers can report elevation failures separately.
                    throw new ElevationException("Failed to retrieve elevation data", e);
                }
            }
            // Progress is reported as 10 even when elevation was skipped; the title is kept as it
            // is.
            progressInfo.SetProgress(10, progressInfo.Title, null);

            // Site context is fetched only after elevation finishes, so a failed elevation request
            // stops the import before this call.
            var siteContextData = await _siteContextProvider.GetSiteContextInstancesAsync(mapImportConfiguration, cancellationToken);
            // Stops at 70; the rest of the progress range is left to whatever runs after this
            // method.
            progressInfo.SetProgress(70, progressInfo.Title, null);

            return (elevation, siteContextData);
        }
    }

    public class ElevationException : Exception
    {
        public ElevationException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
