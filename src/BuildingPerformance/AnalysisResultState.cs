namespace Eltador.ViewModels.BuildingPerformance;

/// <summary>
/// State of the results provided by the analysis results. Results indicate the last time a analysis results got updated.
/// It can happen that the last results can be still valid while the results state mark them as invalid (after a change
/// on the settings for example). If results are not available the result state is set to <see cref="NotAvailable"/>.
/// </summary>
public enum AnalysisResultState
{
    /// <summary>
    /// The default value is NotAvailable, since it is first.
    /// </summary>
    NotAvailable,
    /// <summary>
    /// Results exist but are stale, for example after a settings change.
    /// </summary>
    Invalid,
    Valid,
}
