/*
 * Holds the building-performance inputs (building type, location, build year and renovation year),
 * loads them from per-document storage, writes them back after each edit, and runs address
 * searches through a geocoding client. The constructor sets up a derived renovation-error flag,
 * then runs LoadDataAsync on a background task, and only after that task ends does it attach the
 * storage-change, property-change and location subscriptions. The _isLoadingData and _isSavingData
 * flags are shared by load and save: a load does not trigger a save, and a store does not trigger
 * a reload. TryGetSettings builds settings only when a location, a building type and a build year
 * are all present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using DynamicData.Binding;
using Eltador.BuildingPerformance;
using Eltador.EltadorSettings.Localization;
using Eltador.Localization;
using Eltador.Renderer;
using Eltador.SiteContext;
using Eltador.SiteContext.Geocoding;
using Eltador.ViewModels.SiteContext;
using ReactiveUI;

namespace Eltador.ViewModels.BuildingPerformance;

public partial class BuildingPerformanceSettingsViewModel : ReactiveObject, IBuildingPerformanceSettingsViewModel
{
    private readonly BuildingPerformanceState _buildingPerformanceState;
    private readonly IBuildingPerformanceStorage _buildingPerformanceStorage;
    private readonly IRendererActiveDocumentObserver _rendererActiveDocumentObserver;
    private readonly IGeocodingClient _geocodingClient;
    private readonly ILanguagesProvider _languagesProvider;
    private readonly ILogger _logger;
    private readonly IDispatcher _dispatcher;
    private readonly IModelLocationDataProvider _modelLocationDataProvider;

    /// <summary>
    /// True only around BuildYear's RaiseAndSetIfChanged call; while it is true, any write to
    /// RenovationYear is dropped.
    /// </summary>
    private bool _ignoreLastRenovationYearSet;
    /// <summary>
    /// Set for the whole of LoadDataAsync so that properties assigned from storage are not saved
    /// straight back.
    /// </summary>
    private bool _isLoadingData;
    /// <summary>
    /// Set while StoreDataAsync runs so that a storage change event raised during the store does
    /// not start a reload.
    /// </summary>
    private bool _isSavingData;

    private BuildingType? _selectedBuildingType;

    /// <summary>
    /// Fetched from the model location provider during loading; it is the fallback for Location and
    /// the source of the north angle used in TryGetSettings.
    /// </summary>
    private ModelLocationData? _cadLocation;
    private GeoLocationAddress? _location;

    private readonly ObservableAsPropertyHelper<bool> _showLastRenovationErrorMessage;

    private int? _buildYear;
    private int? _renovationYear;
    private string? _searchMessage;
    private bool _isResetButtonVisible;
    private bool _forceHideError;

    /// <summary>
    /// Replaced on every non-empty search, and the replaced source is cancelled, so an older search
    /// that is still running stops.
    /// </summary>
    private CancellationTokenSource _searchCancellationTokenSource = new();
    private List<AddressSuggestionViewModel> _searchResults = new();

    public BuildingType? SelectedBuildingType
    {
        get => _selectedBuildingType;
        set => this.RaiseAndSetIfChanged(ref _selectedBuildingType, value);
    }

    public List<AddressSuggestionViewModel> SearchResults
    {
        get => _searchResults;
        private set => this.RaiseAndSetIfChanged(ref _searchResults, value);
    }

    public GeoLocationAddress? Location
    {
        // With no location chosen, the CAD address is returned instead, so setting Location to
        // null reverts to the model's location.
        get => _location ?? _cadLocation?.GeoLocationAddress;
        set => this.RaiseAndSetIfChanged(ref _location, value);
    }

    public bool ShowLastRenovationErrorMessage => _showLastRenovationErrorMessage.Value;


    public int? BuildYear
    {
        get => _buildYear;
        set
        {
            _ignoreLastRenovationYearSet = true;
            this.RaiseAndSetIfChanged(ref _buildYear, value);
            _ignoreLastRenovationYearSet = false;
            // If the error flag is up after the new build year is set, the renovation year is
            // cleared, for example when the build year changes to 2010 while the renovation year
            // is 2000.
            if (ShowLastRenovationErrorMessage)
            {
                RenovationYear = null;
            }
        }
    }

    public int? RenovationYear
    {
        get => _renovationYear;
        set
        {
            // Writes are dropped while BuildYear is being raised, which keeps the stored
            // renovation year unchanged during that notification.
            if (_ignoreLastRenovationYearSet)
            {
                return;
            }

            this.RaiseAndSetIfChanged(ref _renovationYear, value);
        }
    }

    public string? SearchMessage
    {
        get => _searchMessage;
        set
        {
            this.RaiseAndSetIfChanged(ref _searchMessage, value);
        }
    }

    public bool IsResetButtonVisible
    {
        get => _isResetButtonVisible;
        set => this.RaiseAndSetIfChanged(ref _isResetButtonVisible, value);
    }

    public bool ForceHideError 
    {
        get => _forceHideError;
        set => this.RaiseAndSetIfChanged(ref _forceHideError, value);
    }

    public Task LoadTask { get; }

    public BuildingPerformanceSettingsViewModel(
        BuildingPerformanceState buildingPerformanceState,
        IGeocodingClient geocodingClient,
        ILanguagesProvider languagesProvider,
        ILogger logger,
        IModelLocationDataProvider modelLocationDataProvider,
        IApplicationState applicationState,
        IBuildingPerformanceStorage buildingPerformanceStorage,
        IRendererActiveDocumentObserver rendererActiveDocumentObserver,
        IDispatcher dispatcher)
    {
        _buildingPerformanceState = buildingPerformanceState;
        _geocodingClient = geocodingClient;
        _languagesProvider = languagesProvider;
        _logger = logger;
        _dispatcher = dispatcher;
        _modelLocationDataProvider = modelLocationDataProvider;
        _buildingPerformanceStorage = buildingPerformanceStorage;
        _rendererActiveDocumentObserver = rendererActiveDocumentObserver;

        // The lambda returns true when both years are set and the build year is later, for example
        // 2010 and 2000. It returns false when both years are empty, or when the renovation year
        // is the same or later, for example 2000 and 2010. With exactly one year set, it returns
        // false only if ForceHideError is on and the renovation year is missing; otherwise it
        // returns null, and the flag keeps its last value.
        _showLastRenovationErrorMessage = this
            .WhenAnyValue(
                x => x.BuildYear,
                x => x.RenovationYear,
                x => x.ForceHideError,
                (buildYear, renovationYear, forceHide) =>
                {
                    if (buildYear is not null && renovationYear is not null)
                    {
                        if (buildYear > renovationYear)
                        {
                            return (bool?)true;
                        }
                    }

                    //It makes sense that even if the ForceHideError is true, we should still show the error message
                    //if the year of the renovation is less than the year of the construction of the building
                    //that way, the user will know that the data is wrong even if he has forced hide the error before.
                    if (!((buildYear is not null || renovationYear is not null) &&
                        (buildYear is null || renovationYear is null || !(renovationYear >= buildYear))))
                    {
                        return false;
                    }

                    return forceHide && renovationYear is null ? false : (bool?)null;

                })
            // Since `WhenAnyValue` returns tri-state booleans, we must do an explicit Where here to check for null values,
            // then use a second Select to extract the actual value.
            .Where(c => c.HasValue)
            .Select(c => c!.Value)
            .ToProperty(
                this,
                x => x.ShowLastRenovationErrorMessage,
                initialValue: false);

        // The continuation runs whether or not loading failed, so the subscriptions below are
        // attached in both cases.
        LoadTask = Task.Run(LoadDataAsync)
            .ContinueWith(_ =>
            {
                var dataChangedObservable = Observable
                    .FromEventPattern(
                        h => _buildingPerformanceStorage.BuildingPerformanceDataChanged += h,
                        h => _buildingPerformanceStorage.BuildingPerformanceDataChanged -= h)
                    .Where(_ => !_isSavingData)
                    .Subscribe(_ => LoadDataAsync());

                // Termination of the current mode's lifetime disposes only the storage-change
                // subscription; the property subscriptions stay attached.
                var applicationStateLifetime = applicationState.CurrentModeSubscriptionLifetime;
                Observable.FromEventPattern(handler => applicationStateLifetime.Terminated += handler,
                        handler => applicationStateLifetime.Terminated -= handler)
                    .Subscribe(_ => dataChangedObservable.Dispose());

                var dataPropertyChangedObservable = this.WhenAnyPropertyChanged(
                    nameof(SelectedBuildingType),
                    nameof(Location),
                    nameof(BuildYear),
                    nameof(RenovationYear));
                // Each edit of the four data properties is saved unless a load is in progress. The
                // returned task is not awaited.
                dataPropertyChangedObservable
                    .Where(_ => !_isLoadingData)
                    .Subscribe(_ => SaveDataAsync());

                // Unlike the save subscription, this one also fires for values set during loading.
                dataPropertyChangedObservable
                    .Where(x => x is not null)
                    .Subscribe(vm => _buildingPerformanceState.OnSettingsChanged());

                // Recomputed on each Location change; during loading, _cadLocation may still be
                // unset, in which case the button stays hidden.
                this
                    .WhenAnyValue(x => x.Location)
                    .Subscribe(_ => IsResetButtonVisible = AreCadAndRendererLocationsDifferent());
            });
    }

    private bool AreCadAndRendererLocationsDifferent()
    {
        // Compares the stored field rather than the Location getter, so the CAD fallback alone
        // never counts as a difference. If either address is missing, the result is false.
        if (_cadLocation?.GeoLocationAddress.Address is { } cadAddress && _location?.Address is { } rendererAddress)
        {
            return cadAddress.Equals(rendererAddress) == false;
        }

        return false;
    }

    private static BuildingPerformanceSettings? CreateSettings(
        BuildingType? buildingType,
        GeoLocationAddress? location,
        int? buildYear,
        int? renovationYear,
        double? northAngle)
    {
        // All three values must be present, otherwise the result is null; the renovation year and
        // the north angle may be missing.
        if (location is not null && buildingType is { } type && buildYear is { } year)
        {
            return new BuildingPerformanceSettings
            {
                GeoLocation = new GeoLocation
                {
                    Longitude = location.GeoLocation.Longitude,
                    Latitude = location.GeoLocation.Latitude,
                },
                BuildingType = type,
                YearOfConstruction = year,
                YearOfLastRenovation = renovationYear,
                Rotation = northAngle is null
                    ? null
                    : 360 - Calculator.RadianToDegree(northAngle.Value),
            };
        }

        return null;
    }

    public bool TryGetSettings(out BuildingPerformanceSettings? settings)
    {
        // Uses the Location getter, so the CAD address stands in when the user has chosen none.
        settings = CreateSettings(SelectedBuildingType, Location, BuildYear, RenovationYear, _cadLocation?.NorthAngle);

        return settings is not null;
    }

    public void ApplySearchQuery(IObservable<string> searchQuery)
    {
        // Input is used only after 400 ms without a new value, and a value equal to the previous
        // one is skipped. Each call adds a separate subscription that is not kept.
        searchQuery.Throttle(TimeSpan.FromMilliseconds(400))
            .DistinctUntilChanged()
            .Subscribe((searchTerm) =>
            {
                // The search is posted to the dispatcher so that it starts on that context, and
                // the ConfigureAwait(true) below resumes there to set the properties.
                _dispatcher.Post(
                    () =>
                    {
#pragma warning disable CS4014 // Since this call is not awaited, execution of the current method continues before the call is completed
                        //We ignore the task cause we also ignore the results, all that matters is the SearchResults which this method sets
                        ApplySearchQueryAsync(searchTerm);
#pragma warning restore CS4014
                    });
            });
    }

    private async Task ApplySearchQueryAsync(string searchQuery)
    {
        // An empty query clears the list and the message without cancelling a search that is still
        // running.
        if (string.IsNullOrEmpty(searchQuery))
        {
            SearchResults = new();
            SearchMessage = null;
            return;
        }

        SearchMessage = Eltador.Localization.Miscellaneous.Generic_Loading_Name;

        Interlocked.Exchange(ref _searchCancellationTokenSource, new()).Cancel();

        try
        {
            // The token is read after the swap, so it belongs to this search; the code below
            // continues on the dispatcher's context.
            var results = await ExecuteQueryAsync(searchQuery, _searchCancellationTokenSource.Token).ConfigureAwait(true);
            SearchResults = results;

            SearchMessage = SearchResults.Count > 0 ? null : Eltador.Localization.SiteContext.Import_Search_NoResult_HintText;
        }
        catch (OperationCanceledException ex)
        {
            // A cancelled search keeps the current results and only shows the exception's message.
            SearchMessage = ex.InnerException?.Message ?? ex.Message;
        }
        catch (Exception ex)
        {
            SearchResults = new();
            SearchMessage = ex.InnerException?.Message ?? ex.Message;
            _logger.LogException(ex);
            // Rethrows after logging; because the caller ignores the returned task, the exception
            // stays on that task.
            throw;
        }
    }

    private async Task LoadDataAsync()
    {
        _isLoadingData = true;

        try
        {
            // The data is looked up by the renderer's active document source, the same key that
            // SaveDataAsync uses when storing.
            if (_buildingPerformanceStorage.BuildingPerformanceData.TryGetStoredData(_rendererActiveDocumentObserver.Source,
                    out var data))
            {
                // BuildYear is set first because its setter may clear RenovationYear based on the
                // old values; the stored renovation year is then written on the next line.
                BuildYear = data.BuildYear;
                RenovationYear = data.RenovationYear;
                Location = data.Location;
                SelectedBuildingType = data.BuildingType;
            }

            // The CAD location is read after the stored values, so during loading the Location
            // getter may not yet have a fallback.
            _cadLocation = await _modelLocationDataProvider.GetModelLocationDataAsync(false);
        }
        finally
        {
            _isLoadingData = false;
        }
    }

    private async Task SaveDataAsync()
    {
        _isSavingData = true;

        // Takes a snapshot of the values before the await. Location is read through its getter, so
        // the CAD fallback address can be stored.
        var data = new BuildingPerformanceData
        {
            BuildYear = BuildYear,
            Location = Location,
            RenovationYear = RenovationYear,
            BuildingType = SelectedBuildingType,
        };

        try
        {
            await _buildingPerformanceStorage.BuildingPerformanceData.StoreDataAsync(_rendererActiveDocumentObserver.Source, data);
        }
        finally
        {
            _isSavingData = false;
        }
    }

    private async Task<List<AddressSuggestionViewModel>> ExecuteQueryAsync(string searchQuery, CancellationToken cancellationToken)
    {
        // Text that parses as coordinates gets a lookup that yields exactly one suggestion; any
        // other text is sent as a free-text query that may return many.
        if (GeocodingPoint.TryParse(searchQuery, out var coords))
        {
            // If input is coordinates
            var result = await _geocodingClient.GetLocationDataAsync(coords, _languagesProvider.ActiveLanguage, cancellationToken);
            return new List<AddressSuggestionViewModel>(1) { CreateSuggestionFromGeocodingResult(result) };
        }

        // Input is a Geocoding query
        var results = await _geocodingClient.GetLocationDataAsync(searchQuery, _languagesProvider.ActiveLanguage, cancellationToken);
        return results.Select(CreateSuggestionFromGeocodingResult).ToList();
    }

    private static AddressSuggestionViewModel CreateSuggestionFromGeocodingResult(GeocodingResult geocodingResult)
    {
        // The address pairs the geocoded point with the result's address; the display name goes
        // only on the suggestion.
        var address = new GeoLocationAddress()
        {
            GeoLocation = new GeocodingPoint(geocodingResult),
            Address = geocodingResult.Address,
        };

        return new AddressSuggestionViewModel()
        {
            GeoLocationAddress = address,
            DisplayName = geocodingResult.DisplayName
        };
    }
}
