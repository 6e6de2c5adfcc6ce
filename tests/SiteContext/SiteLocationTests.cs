/*
 * Tests the site location dialog's address search on the local geocoding client: a query yields a
 * single suggestion with its coordinates. A second test holds a reverse address lookup open while
 * a suggestion is applied, then checks that the late lookup does not replace the chosen address.
 * Each test owns a SiteHost, opens a document, and makes dialog changes on the dispatcher.
 */
using Eltador.SiteContext.Geocoding;
using Eltador.ViewModels.SiteContext;
using Xunit;

namespace Eltador.ViewModels.Tests.SiteContext;

public sealed class SiteLocationTests : IDisposable
{
    private readonly SiteHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task FindsTheSiteLocationByAddressSearch()
    {
        await _host.OpenDocumentAsync();
        var dialog = await _host.OnUiAsync(() => _host.Resolve<SiteContextImportDialogViewModel>());
        // The dialog loads asynchronously; queries are only set after loading ends.
        await SiteHost.WaitUntilAsync(() => !dialog.IsLoading);

        await _host.Dispatcher.InvokeAsync(() => dialog.SearchQuery = "Opera Vienna");
        await SiteHost.WaitUntilAsync(() => dialog.AddressSearchSuggestions.Count > 0);

        var suggestion = Assert.Single(dialog.AddressSearchSuggestions);
        Assert.StartsWith("Opera House", suggestion.DisplayName);
        // The latitude is compared to 5 decimal places.
        Assert.Equal(48.20305, suggestion.GeoLocationAddress.GeoLocation.Latitude, 5);
    }

    [Fact]
    public async Task KeepsTheAddressOfAPickedSuggestionWhenAnEarlierLookupAnswersLate()
    {
        await _host.OpenDocumentAsync();
        var dialog = await _host.OnUiAsync(() => _host.Resolve<SiteContextImportDialogViewModel>());
        await SiteHost.WaitUntilAsync(() => !dialog.IsLoading);
        // The cast gives access to ReverseLookupHold, which keeps reverse lookups from answering
        // until the task completes.
        var server = (LocalGeocodingClient)_host.Resolve<IGeocodingClient>();
        var held = new TaskCompletionSource();
        server.ReverseLookupHold = held.Task;

        var centre = dialog.Parameters.CurrentGeoLocation;
        // Moving the centre slightly starts a reverse lookup, which stays held.
        await _host.Dispatcher.InvokeAsync(() => dialog.Parameters.CurrentGeoLocation = new GeocodingPoint(centre.Latitude + 0.001, centre.Longitude));
        await _host.Dispatcher.InvokeAsync(() => dialog.SearchQuery = "Opera Vienna");
        await SiteHost.WaitUntilAsync(() => dialog.AddressSearchSuggestions.Count > 0);
        var suggestion = Assert.Single(dialog.AddressSearchSuggestions).GeoLocationAddress;
        // The suggestion is applied while the earlier lookup is still held, and the lookup is
        // released after it.
        await _host.Dispatcher.InvokeAsync(() => dialog.ApplySearchSuggestion(suggestion));
        held.SetResult();

        await SiteHost.WaitUntilAsync(() => !dialog.UpdatingAddress);
        // After the late lookup finishes, the dialog still shows the very address object of the
        // picked suggestion.
        Assert.Same(suggestion.Address, dialog.Address);
    }
}
