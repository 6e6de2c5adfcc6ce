/*
 * Tests the building-performance view models on a SiteHost: licence state, storing building
 * settings in a drawing, deriving analysis settings, and the rule that ties the build year to the
 * renovation year. View models are created on the UI thread through OnUiAsync and edited through
 * the dispatcher. Storage is polled with WaitUntilAsync until the new value appears.
 */
using Eltador.BuildingPerformance;
using Eltador.License.Services;
using Eltador.SiteContext;
using Eltador.ViewModels.BuildingPerformance;
using Xunit;

namespace Eltador.ViewModels.Tests.SiteContext;

public sealed class BuildingSettingsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own host, which Dispose
    /// ends.
    /// </summary>
    private readonly SiteHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task RefusedImpactLicenceSessionShowsNoLicence()
    {
        var viewModel = await _host.OnUiAsync(() => _host.Resolve<BuildingPerformanceViewModel>());

        Assert.False(viewModel.HasLicense);
        // With no licence, the view model is expected to report the NoLicense error.
        Assert.Equal(ChaosLicenseError.NoLicense, viewModel.LicenseError);
    }

    [Fact]
    public async Task StoresBuildingSettingsInTheDrawingAndBuildsAnalysisSettings()
    {
        var document = await _host.OpenDocumentAsync();
        ((HostModelLocationDataProvider)_host.Resolve<IModelLocationDataProvider>()).NorthAngle = Math.PI / 2;
        var state = _host.Resolve<BuildingPerformanceState>();
        var settings = await _host.OnUiAsync(() => _host.Resolve<BuildingPerformanceSettingsViewModel>());
        // Awaited so that loading has finished before the edits below.
        await settings.LoadTask;

        await _host.Dispatcher.InvokeAsync(() =>
        {
            settings.SelectedBuildingType = BuildingType.Office;
            settings.BuildYear = 1990;
        });

        var storage = _host.Resolve<IBuildingPerformanceStorage>();
        // Polls until the drawing's stored data holds the new build year.
        await SiteHost.WaitUntilAsync(() => storage.BuildingPerformanceData.TryGetStoredData(document, out var d) && d!.BuildYear == 1990);
        Assert.True(settings.TryGetSettings(out var analysisSettings));
        Assert.Equal(1990, analysisSettings!.YearOfConstruction);
        Assert.Equal(BuildingType.Office, analysisSettings.BuildingType);
        Assert.Equal(48.20833, analysisSettings.GeoLocation.Latitude, 5);
        Assert.Equal(270, analysisSettings.Rotation!.Value, 6);
        Assert.True(state.Versions.Analysis > 0);

        // Another view model of the same drawing reads the stored values back.
        var reopened = await _host.OnUiAsync(() => _host.Resolve<BuildingPerformanceSettingsViewModel>());
        // A second view model of the same drawing must load the year and type stored above.
        await reopened.LoadTask;
        Assert.Equal(1990, reopened.BuildYear);
        Assert.Equal(BuildingType.Office, reopened.SelectedBuildingType);
    }

    [Fact]
    public async Task ALaterBuildYearClearsTheRenovationYearAndSettingsNeedAType()
    {
        await _host.OpenDocumentAsync();
        var settings = await _host.OnUiAsync(() => _host.Resolve<BuildingPerformanceSettingsViewModel>());
        await settings.LoadTask;

        await _host.Dispatcher.InvokeAsync(() =>
        {
            settings.RenovationYear = 2005;
            settings.BuildYear = 2010;
        });

        // A build year later than the renovation year clears the renovation year. No building type
        // was chosen, so TryGetSettings fails.
        Assert.Null(settings.RenovationYear);
        Assert.False(settings.TryGetSettings(out _));
    }

    [Fact]
    public void ReportExportStartsMetricAndSummary()
    {
        var dialog = _host.Resolve<ReportExportDialogViewModel>();

        Assert.Equal(UnitSystem.Metric, dialog.SelectedUnitSystem.Value);
        Assert.Equal(ReportType.Summary, dialog.ReportType);
    }
}
