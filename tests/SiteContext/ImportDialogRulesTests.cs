/*
 * Checks the rules of the site-context import dialog on a SiteHost: where the area is centred, how
 * its size is rated, why an import is disabled, and how address search and location reset behave.
 * OpenDialogAsync opens a document, creates the dialog on the UI thread and waits for loading to
 * finish. Every change is then made through the dispatcher, and the dialog's derived properties
 * are read afterwards.
 */
using Eltador.SiteContext.Geocoding;
using Eltador.ViewModels.SiteContext;
using GlmSharp;
using Xunit;

namespace Eltador.ViewModels.Tests.SiteContext;

public sealed class ImportDialogRulesTests : IDisposable
{
    private readonly SiteHost _host = new();

    public void Dispose() => _host.Dispose();

    private async Task<SiteContextImportDialogViewModel> OpenDialogAsync()
    {
        await _host.OpenDocumentAsync();
        var dialog = await _host.OnUiAsync(() => _host.Resolve<SiteContextImportDialogViewModel>());
        // Waits for IsLoading to clear before any test reads the dialog.
        await SiteHost.WaitUntilAsync(() => !dialog.IsLoading);
        return dialog;
    }

    [Fact]
    public async Task CentresTheAreaOnTheModelLocation()
    {
        var dialog = await OpenDialogAsync();

        Assert.Equal(48.20833, dialog.Parameters.AreaCenter.Latitude, 5);
        // The area starts centred on the model location, so both points are equal and importing is
        // enabled.
        Assert.Equal(dialog.Parameters.AreaCenter, dialog.Parameters.CurrentGeoLocation);
        Assert.Equal("Rathausplatz", dialog.Address?.Road);
        Assert.Null(dialog.ImportDisabledReason);
    }

    [Theory]
    [InlineData(10001, 10, SiteContextAreaStatus.TooLarge)]
    [InlineData(5001, 5000, SiteContextAreaStatus.PerformanceWarning)]
    [InlineData(1000, 1000, SiteContextAreaStatus.OK)]
    public async Task RatesTheAreaSize(double width, double height, SiteContextAreaStatus expected)
    {
        var dialog = await OpenDialogAsync();

        // A 10001 × 10 area is rated too large while 1000 × 1000 is OK, even though the first
        // covers less ground, so the rating does not rest on area alone. Only the too-large rating
        // sets the area-too-large reason.
        await _host.Dispatcher.InvokeAsync(() => dialog.Parameters.AreaSize = new dvec2(width, height));

        Assert.Equal(expected, dialog.AreaStatus);
        Assert.Equal(expected == SiteContextAreaStatus.TooLarge, dialog.ImportDisabledReason == Eltador.Localization.SiteContext.SiteContextData_AreaTooLarge_Body);
    }

    [Fact]
    public async Task RefusesALocationOutsideTheAreaAndAnImportWithoutOptions()
    {
        var dialog = await OpenDialogAsync();
        var centre = dialog.Parameters.AreaCenter;

        // 0.018 degrees of latitude, about 2 km north of the centre, is expected to fall outside
        // the area.
        await _host.Dispatcher.InvokeAsync(() => dialog.Parameters.CurrentGeoLocation = new GeocodingPoint(centre.Latitude + 0.018, centre.Longitude));
        Assert.True(dialog.LocationOutOfBounds);
        Assert.Equal(Eltador.Localization.SiteContext.SiteContextData_OutOfBounds_Body, dialog.ImportDisabledReason);

        await _host.Dispatcher.InvokeAsync(() =>
        {
            // Back inside the area, but with all three import options off the reason becomes no
            // data.
            dialog.Parameters.CurrentGeoLocation = centre;
            dialog.Parameters.ImportBuildings = false;
            dialog.Parameters.ImportStreets = false;
            dialog.Parameters.ImportTopography = false;
        });
        Assert.False(dialog.LocationOutOfBounds);
        Assert.Equal(Eltador.Localization.SiteContext.SiteContextData_NoData_Body, dialog.ImportDisabledReason);
    }

    [Fact]
    public async Task ReverseGeocodesTypedCoordinatesAndReportsAnEmptySearch()
    {
        var dialog = await OpenDialogAsync();

        // A typed latitude, longitude pair yields a single reverse-geocoded suggestion. A search
        // with no match sets NoSearchResults and leaves the list empty.
        await _host.Dispatcher.InvokeAsync(() => dialog.SearchQuery = "52.51628, 13.37770");
        await SiteHost.WaitUntilAsync(() => dialog.AddressSearchSuggestions.Count > 0);
        Assert.StartsWith("Brandenburg Gate", Assert.Single(dialog.AddressSearchSuggestions).DisplayName);

        await _host.Dispatcher.InvokeAsync(() => dialog.SearchQuery = "Atlantis");
        await SiteHost.WaitUntilAsync(() => dialog.NoSearchResults);
        Assert.Empty(dialog.AddressSearchSuggestions);
    }

    [Fact]
    public async Task AppliesAChosenSuggestionAndResetsToTheModelLocation()
    {
        var dialog = await OpenDialogAsync();
        var modelLocation = dialog.Parameters.CurrentGeoLocation;
        await _host.Dispatcher.InvokeAsync(() => dialog.SearchQuery = "Brandenburg");
        await SiteHost.WaitUntilAsync(() => dialog.AddressSearchSuggestions.Count > 0);
        var berlin = dialog.AddressSearchSuggestions[0].GeoLocationAddress;

        // Applying a suggestion recentres the area, updates the address and enables reset. Reset
        // restores the model location and disables itself again.
        await _host.Dispatcher.InvokeAsync(() => dialog.ApplySearchSuggestion(berlin));
        Assert.Equal(berlin.GeoLocation, dialog.Parameters.AreaCenter);
        Assert.Equal("Pariser Platz", dialog.Address?.Road);
        Assert.True(dialog.CanResetModelLocation);

        await _host.Dispatcher.InvokeAsync(() => dialog.ResetModelLocation());
        Assert.Equal(modelLocation, dialog.Parameters.CurrentGeoLocation);
        Assert.False(dialog.CanResetModelLocation);
    }
}
