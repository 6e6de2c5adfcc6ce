/*
 * Pairs a geolocated address with the text shown for it as a suggestion.
 */
using Eltador.SiteContext;

namespace Eltador.ViewModels.SiteContext
{
    public class AddressSuggestionViewModel
    {
        public GeoLocationAddress GeoLocationAddress { get; init; }

        public string DisplayName { get; init; }
    }
}
