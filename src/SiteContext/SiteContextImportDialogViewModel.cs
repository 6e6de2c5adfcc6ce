/*
 * Drives a site-context import dialog: it seeds the import parameters either from saved parameters
 * or from the model's own location, loads the model outlines, turns search box text into geocoding
 * queries and suggestions, and finally passes the parameters to the controller for import. Two
 * loading flags, one for the initial location and one for the outlines, must both clear before a
 * query may run. Search queries share one cancellation source guarded by a lock, so a newer query
 * or a picked suggestion cancels the older one, while reverse lookups of a moved location use a
 * separate source. Every change on the parameters object goes through one handler that recomputes
 * bounds, area status and the disabled reason. Continuations are scheduled with
 * TaskScheduler.FromCurrentSynchronizationContext, which throws when no synchronization context is
 * current, so construction and ApplyQuery need one, such as the UI thread.
 */
namespace Eltador.ViewModels.SiteContext
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Eltador.Localization;
    using EltadorSettings.Localization;
    using GlmSharp;
    using Progress;
    using RendererApi;
    using Eltador.SiteContext;
    using Eltador.SiteContext.Geocoding;

    public sealed class SiteContextImportDialogViewModel : ObservableObject
    {
        private readonly IGeocodingClient _geocodingClient;
        private readonly IModelLocationDataProvider _modelLocationDataProvider;
        private readonly ILanguagesProvider _languagesProvider;
        private readonly ISiteContextController _siteContextController;
        private readonly ILogger _logger;

        public SiteContextImportDialogViewModel(IGeocodingClient geocodingClient, IModelLocationDataProvider modelLocationDataProvider, ILanguagesProvider languagesProvider,
            ISiteContextController siteContextController, ILogger logger)
        {
            _geocodingClient = geocodingClient;
            _modelLocationDataProvider = modelLocationDataProvider;
            _languagesProvider = languagesProvider;
            _siteContextController = siteContextController;
            _logger = logger;

            Parameters = InitializeSiteContextImportParameters();

            _siteContextController.LoadModelOutlinesAsync().ContinueWith(HandleModelOutlinesResult, TaskScheduler.FromCurrentSynchronizationContext());
        }

        public SiteContextImportParameters Parameters { get; private set; }

        private SiteContextImportParameters InitializeSiteContextImportParameters()
        {
            if (_siteContextController.TryLoadImportParameters(out var importParameters))
            {
                // Subscribes before any asynchronous work starts, so the area and location values
                // written later by the completion handlers already update bounds, area status and
                // the disabled reason.
                importParameters.PropertyChanged += Parameters_OnPropertyChanged;

                // Saved parameters keep their own location, so the lookup is only needed to get
                // the address for it.
                _geocodingClient.GetLocationDataAsync(importParameters.CurrentGeoLocation, _languagesProvider.ActiveLanguage).ContinueWith(
                    t => HandleInitialCoordinateLocationResult(t, importParameters), TaskScheduler.FromCurrentSynchronizationContext());
            }
            else
            {
                importParameters = new SiteContextImportParameters();
                importParameters.PropertyChanged += Parameters_OnPropertyChanged;

                // Fresh parameters get their location from the model; its handler then applies the
                // default area around that point.
                _modelLocationDataProvider.GetModelLocationDataAsync(true).ContinueWith(HandleInitialModelLocationResult, TaskScheduler.FromCurrentSynchronizationContext());
            }

            return importParameters;
        }

        #region Handling Query result

        /// <summary>
        /// Any outcome, cancellation included, ends outline loading. Only a fault is logged, and a
        /// faulted or cancelled load leaves ModelOutlines null, so ImportAsync then passes default
        /// bounds.
        /// </summary>
        private void HandleModelOutlinesResult(Task<ICadModelOutlines> task)
        {
            switch (task.Status)
            {
                case TaskStatus.RanToCompletion:
                    ModelOutlines = task.Result;
                    break;
                case TaskStatus.Faulted:
                    _logger.LogException(task.Exception.InnerException);
                    break;
            }

            _loadingModelOutline = false;
            RaisePropertyChanged(nameof(IsLoading));
        }

        #endregion

        #region Properties

        /// <summary>
        /// The popup stays open while either the no-results notice or at least one suggestion is
        /// shown.
        /// </summary>
        public bool IsSearchBoxPopupOpen => NoSearchResults || AddressSearchSuggestions.Any();
        public bool CanResetModelLocation
        {
            get
            {
                // Null until an initial location has been applied, so reset is offered only after
                // that and only while the current location differs from it.
                var modelLocation = _initialModelLocationData?.GeoLocationAddress?.GeoLocation;
                return modelLocation != null && modelLocation != Parameters.CurrentGeoLocation;
            }
        }

        #endregion

        #region Backing fields

        /// <summary>
        /// Guards the swap and disposal of _onCancelLocationQuery between ApplyQuery,
        /// ApplySearchSuggestion and the two result handlers.
        /// </summary>
        private readonly Lock _lock = new();
        /// <summary>
        /// Both flags start true, so IsLoading holds until the initial location and the outlines
        /// have each finished, whatever their outcome.
        /// </summary>
        private bool _loadingInitialLocation = true;
        private bool _loadingModelOutline = true;
        public bool IsLoading => _loadingInitialLocation || _loadingModelOutline;

        /// <summary>
        /// The location the dialog started from; ResetModelLocation reapplies it and
        /// CanResetModelLocation compares against it.
        /// </summary>
        private ModelLocationData _initialModelLocationData;
        /// <summary>
        /// Source for the running search query, or null when none is pending.
        /// </summary>
        private CancellationTokenSource _onCancelLocationQuery;

        private bool _updatingAddress;
        public bool UpdatingAddress { get => _updatingAddress; private set => SetProperty(ref _updatingAddress, value); }
        private bool _locationOutOfBounds;
        public bool LocationOutOfBounds
        {
            get => _locationOutOfBounds;
            private set
            {
                if (SetProperty(ref _locationOutOfBounds, value))
                {
                    RaisePropertyChanged(nameof(ImportDisabledReason));
                }
            }
        }
        /// <summary>
        /// True only while ApplyLocationResult writes Parameters, so the CurrentGeoLocation change
        /// it causes does not start a reverse lookup for an address it already supplies.
        /// </summary>
        private bool _applyingLocationResult;

        private SiteContextAreaStatus _areaStatus;
        public SiteContextAreaStatus AreaStatus
        {
            get => _areaStatus;
            private set
            {
                if (SetProperty(ref _areaStatus, value))
                {
                    RaisePropertyChanged(nameof(ImportDisabledReason));
                }
            }
        }

        private ICadModelOutlines _modelOutlines;
        /// <summary>
        /// Source of the newest reverse lookup started by UpdateAddressAsync; its finally block
        /// compares against it to tell whether that lookup is still the newest.
        /// </summary>
        private CancellationTokenSource _addressUpdateCancel;
        public ICadModelOutlines ModelOutlines
        {
            get => _modelOutlines;
            private set => SetProperty(ref _modelOutlines, value);
        }

        #endregion

        #region Exposed methods

        /// <summary>
        /// Throws until an initial location has been applied. No parameters are passed, so area
        /// size, center and rotation go back to the default size, the model point and zero.
        /// </summary>
        public void ResetModelLocation() => InitializeSiteContextLocation(_initialModelLocationData ?? throw new InvalidOperationException("Location not yet determined"));

        public void ApplyQuery()
        {
            // SearchQuery's setter calls this, so setting the query during loading throws as well.
            if (IsLoading)
                throw new InvalidOperationException("ViewModel is still loading.");

            NoSearchResults = false;
            AddressSearchSuggestions = new List<AddressSuggestionViewModel>();

            CancellationToken cancelToken;
            CancellationTokenSource oldSource;
            // The old source is cancelled and the new one stored in one locked step, so a result
            // handler clearing the field cannot dispose the new source or see a half-done swap.
            lock (_lock)
            {
                oldSource = _onCancelLocationQuery;
                _onCancelLocationQuery = new CancellationTokenSource();
                cancelToken = _onCancelLocationQuery.Token;

                if (oldSource != null)
                {
                    // Because each continuation is registered with the query's own token,
                    // cancelling here keeps the older query's handler from running and overwriting
                    // newer suggestions.
                    oldSource.Cancel();
                    oldSource.Dispose();
                }
            }

            // An empty query still cancels the earlier query and clears the results above; no new
            // lookup starts.
            if (string.IsNullOrEmpty(SearchQuery))
                return;

            // Catches only exceptions thrown while starting a lookup; failures inside the returned
            // tasks reach the result handlers instead.
            try
            {
                // Text that parses as a point is reverse-geocoded into a single suggestion; any
                // other text is a forward search that can yield several.
                if (GeocodingPoint.TryParse(SearchQuery, out var point))
                {
                    _geocodingClient.GetLocationDataAsync(point, _languagesProvider.ActiveLanguage, cancelToken)
                        .ContinueWith(HandleCoordinateBasedLocationResult, cancelToken, TaskContinuationOptions.None, TaskScheduler.FromCurrentSynchronizationContext());
                }
                else
                {
                    _geocodingClient.GetLocationDataAsync(SearchQuery, _languagesProvider.ActiveLanguage, cancelToken)
                        .ContinueWith(HandleAddressBasedLocationResult, cancelToken, TaskContinuationOptions.None, TaskScheduler.FromCurrentSynchronizationContext());
                }
            }
            catch (Exception e)
            {
                _logger.LogException(e);
                NoSearchResults = true;
                // Wrapped in an AggregateException so QueryError subscribers get the same shape as
                // the task faults reported by HandleQueryTaskError.
                QueryError?.Invoke(this, new UnobservedTaskExceptionEventArgs(new AggregateException(e)));
            }
        }

        public void ApplySearchSuggestion(GeoLocationAddress selectedItem)
        {
            // Cancels and clears any pending search so that its late result cannot replace the
            // suggestion list after the pick is applied.
            lock (_lock)
            {
                // cancel during load
                if (_onCancelLocationQuery != null)
                {
                    _onCancelLocationQuery.Cancel();
                    _onCancelLocationQuery.Dispose();
                    _onCancelLocationQuery = null;
                }
            }

            ApplyLocationResult(selectedItem.GeoLocation, selectedItem.Address);
            AddressSearchSuggestions = new List<AddressSuggestionViewModel>();
        }

        /// <summary>
        /// Import Site Context to current document.
        /// </summary>
        /// <exception cref="ElevationException">Failed to retrieve elevation data from server.</exception>
        /// <exception cref="SiteContextException">Failed to retrieve site context data from server.</exception>
        /// <exception cref="InvalidCadModelOutlineException">Failed to retrieve cad model outline.</exception>
        public async Task ImportAsync(IProgressInfo progressInfo, IDocumentAccess documentAccess, CancellationToken cancellationToken = default)
        {
            // Any non-null reason blocks import, and its text becomes the exception message.
            if (ImportDisabledReason != null)
                throw new InvalidOperationException(ImportDisabledReason);

            try
            {
                // Without loaded outlines, default bounds are passed.
                await _siteContextController.ImportSiteContextAsync(Parameters, ModelOutlines?.Bounds ?? default, documentAccess, progressInfo, cancellationToken);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                _logger.LogException(e, "Failed to import site context");
                throw;
            }
        }

        #endregion

        #region Search Box

        public event EventHandler LocationResultApplied;
        public event EventHandler<UnobservedTaskExceptionEventArgs> QueryError;

        private List<AddressSuggestionViewModel> _addressSearchSuggestions = new List<AddressSuggestionViewModel>();
        private GeocodingAddress _address;
        private string _searchQuery;
        private bool _noSearchResults;
        public GeocodingAddress Address
        {
            get => _address;
            set => SetProperty(ref _address, value);
        }

        public string SearchQuery
        {
            get => _searchQuery;
            set
            {
                // Each distinct value starts a new query that cancels the previous one; setting an
                // equal value does nothing.
                if (SetProperty(ref _searchQuery, value))
                    ApplyQuery();
            }
        }

        public List<AddressSuggestionViewModel> AddressSearchSuggestions
        {
            get => _addressSearchSuggestions;
            set
            {
                if (SetProperty(ref _addressSearchSuggestions, value))
                {
                    RaisePropertyChanged(nameof(IsSearchBoxPopupOpen));
                }

            }
        }

        public bool NoSearchResults
        {
            get => _noSearchResults;
            set
            {
                if (SetProperty(ref _noSearchResults, value))
                    RaisePropertyChanged(nameof(IsSearchBoxPopupOpen));
            }
        }

        /// <summary>
        /// Checks run in order and the first match wins: no import option, then location out of
        /// bounds, then area too large. Null means import is allowed, so PerformanceWarning does
        /// not block it.
        /// </summary>
        public string ImportDisabledReason
        {
            get
            {
                if (!Parameters.AnyImportOptionsEnabled())
                {
                    return Eltador.Localization.SiteContext.SiteContextData_NoData_Body;
                }
                else if (LocationOutOfBounds)
                {
                    return Eltador.Localization.SiteContext.SiteContextData_OutOfBounds_Body;
                }
                else if (AreaStatus == SiteContextAreaStatus.TooLarge)
                {
                    return Eltador.Localization.SiteContext.SiteContextData_AreaTooLarge_Body;
                }
                return null;
            }
        }

        #endregion

        #region Location retrieval Handling

        /// <summary>
        /// Handles the saved-parameters path. The saved point is kept and only the address comes
        /// from the result; passing the saved parameters restores their area settings. A fault is
        /// logged and reported, a cancellation is silent, and either leaves no initial location, so
        /// reset stays unavailable; loading ends in every case.
        /// </summary>
        private void HandleInitialCoordinateLocationResult(Task<GeocodingResult> task, SiteContextImportParameters parameters)
        {
            switch (task.Status)
            {
                case TaskStatus.RanToCompletion:
                    var result = task.Result;
                    var geoAddress = new GeoLocationAddress()
                    {
                        GeoLocation = parameters.CurrentGeoLocation,
                        Address = result.Address,
                    };

                    InitializeSiteContextLocation(new ModelLocationData() { GeoLocationAddress = geoAddress }, parameters);
                    break;
                case TaskStatus.Faulted:
                    HandleQueryTaskError(task);
                    break;
            }

            EndLocationLoading();
        }
        /// <summary>
        /// Handles the fresh-parameters path with the model's location. On failure no initial
        /// location is recorded, as in the coordinate case; loading ends in every case.
        /// </summary>
        private void HandleInitialModelLocationResult(Task<ModelLocationData> task)
        {
            switch (task.Status)
            {
                case TaskStatus.RanToCompletion:
                    InitializeSiteContextLocation(task.Result);
                    break;
                case TaskStatus.Faulted:
                    HandleQueryTaskError(task);
                    break;
            }

            EndLocationLoading();
        }
        private void EndLocationLoading()
        {
            _loadingInitialLocation = false;
            RaisePropertyChanged(nameof(IsLoading));
        }

        /// <summary>
        /// Records the location before applying it, so reset and the CanResetModelLocation check
        /// use this point.
        /// </summary>
        private void InitializeSiteContextLocation(ModelLocationData modelLocationData, SiteContextImportParameters parameters = null)
        {
            _initialModelLocationData = modelLocationData;
            ApplyLocationResult(modelLocationData.GeoLocationAddress.GeoLocation, modelLocationData.GeoLocationAddress.Address, parameters);
        }

        #region Coordinate Query

        private void HandleCoordinateBasedLocationResult(Task<GeocodingResult> task)
        {
            // The query has finished, so its source is disposed and cleared; a later query then
            // has nothing to cancel.
            lock (_lock)
            {
                _onCancelLocationQuery?.Dispose();
                _onCancelLocationQuery = null;
            }

            GeocodingResult result;
            switch (task.Status)
            {
                case TaskStatus.RanToCompletion:
                    result = task.Result;
                    break;
                default:
                    result = null;
                    break;
            }

            // A result with no address and both coordinates zero counts as no match. For example
            // Address null, Lat 0, Lon 0 shows the no-results notice; a fault is also reported, a
            // cancellation is not.
            if (result is null || (result.Address == null && result.Lon == 0 && result.Lat == 0))
            {
                NoSearchResults = true;
                HandleQueryTaskError(task);
                return;
            }

            AddressSearchSuggestions = new List<AddressSuggestionViewModel>() { CreateSuggestionFromGeocodingResult(result) };
        }

        #endregion

        #region Address Query

        /// <summary>
        /// Same flow as the coordinate handler, but a null or empty array means no match and every
        /// returned result becomes a suggestion.
        /// </summary>
        private void HandleAddressBasedLocationResult(Task<GeocodingResult[]> task)
        {
            lock (_lock)
            {
                _onCancelLocationQuery?.Dispose();
                _onCancelLocationQuery = null;
            }

            GeocodingResult[] results;
            switch (task.Status)
            {
                case TaskStatus.RanToCompletion:
                    results = task.Result;
                    break;
                default:
                    results = null;
                    break;
            }


            if (results is not {Length: > 0})
            {
                NoSearchResults = true;
                HandleQueryTaskError(task);
                return;
            }

            var searchResultViewModels = results.Select(x => CreateSuggestionFromGeocodingResult(x));

            AddressSearchSuggestions = searchResultViewModels.ToList();
        }

        #endregion


        /// <summary>
        /// The suggestion's location is built from the result itself, not from the query text, so
        /// picking it applies the geocoder's point.
        /// </summary>
        private static AddressSuggestionViewModel CreateSuggestionFromGeocodingResult(GeocodingResult geocodingResult)
        {
            var geoAddress = new GeoLocationAddress()
            {
                GeoLocation = new GeocodingPoint(geocodingResult),
                Address = geocodingResult.Address,
            };
            var viewModel = new AddressSuggestionViewModel()
            {
                GeoLocationAddress = geoAddress,
                DisplayName = geocodingResult.DisplayName
            };

            return viewModel;
        }

        #endregion

        /// <summary>
        /// Cancels a pending reverse lookup so its late result cannot overwrite the address given
        /// here. In the saved-parameters path, parameters is the same object as Parameters, so
        /// these writes keep its saved area size, center and rotation; otherwise the area returns
        /// to the default size centered on the point with no rotation.
        /// </summary>
        private void ApplyLocationResult(GeocodingPoint point, GeocodingAddress address, SiteContextImportParameters parameters = null)
        {
            _applyingLocationResult = true;
            _addressUpdateCancel?.Cancel();

            try
            {
                Parameters.CurrentGeoLocation = point;
                Parameters.AreaSize = parameters?.AreaSize ?? SiteContextImportParameters.DefaultAreaSize;
                Parameters.AreaCenter = parameters?.AreaCenter ?? point;
                Parameters.AreaRotation = parameters?.AreaRotation ?? 0;

                // avoid unnecessary geocoding network calls
                Address = address;
                // Clearing the query runs ApplyQuery through the setter, which cancels a pending
                // search and empties the suggestions; nothing happens if the query was already
                // null.
                SearchQuery = null;
            }
            finally
            {
                // Reset in finally so a throwing setter cannot leave reverse lookups switched off
                // for good.
                _applyingLocationResult = false;
            }

            // Raised only after all parameter values, the address and the query are updated.
            LocationResultApplied?.Invoke(this, EventArgs.Empty);
        }

        private void Parameters_OnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(Parameters.ImportBuildings):
                case nameof(Parameters.ImportStreets):
                case nameof(Parameters.ImportTopography):
                    RaisePropertyChanged(nameof(ImportDisabledReason));
                    break;
                case nameof(Parameters.CurrentGeoLocation):
                    RaisePropertyChanged(nameof(CanResetModelLocation));
                    // The lookup is not awaited; UpdateAddressAsync catches its own failures.
                    if (!_applyingLocationResult)
                        UpdateAddressAsync();
                    UpdateLocationOutOfBounds();
                    break;
                case nameof(Parameters.AreaCenter):
                case nameof(Parameters.AreaSize):
                case nameof(Parameters.AreaRotation):
                    UpdateLocationOutOfBounds();
                    // The status is recomputed only when center, size or rotation change, and
                    // AreaStatus in turn refreshes the disabled reason.
                    AreaStatus = ValidateAreaSize(Parameters.AreaSize);
                    break;
            }
        }

        /// <summary>
        /// Sizes are in metres, as UpdateLocationOutOfBounds scales them by pixels per metre.
        /// Either side above 10000 is TooLarge; otherwise an area above 2.5e7 square metres is a
        /// warning. For example 6000 by 5000 gives 3e7, a warning; the default 1000 by 1000 is OK;
        /// 10001 by 1 is TooLarge.
        /// </summary>
        private static SiteContextAreaStatus ValidateAreaSize(dvec2 size)
        {
            var sizeX = size.x;
            var sizeY = size.y;

            if (sizeX > 10000 || sizeY > 10000)
                return SiteContextAreaStatus.TooLarge;

            if (sizeX * sizeY > 2.5e7)
                return SiteContextAreaStatus.PerformanceWarning;

            return SiteContextAreaStatus.OK;
        }

        private async Task UpdateAddressAsync()
        {
            _addressUpdateCancel?.Cancel();

            // The source is stored before the awaited call, so a later call or ApplyLocationResult
            // can cancel this lookup.
            var cts = _addressUpdateCancel = new CancellationTokenSource();
            UpdatingAddress = true;
            try
            {
                var result = await _geocodingClient.GetLocationDataAsync(Parameters.CurrentGeoLocation, _languagesProvider.ActiveLanguage, cts.Token);
                // A lookup that finishes after a newer one has started, or after a result was
                // applied, is discarded here and leaves Address as it is.
                cts.Token.ThrowIfCancellationRequested();

                Address = result.Address;
            }
            catch
            {
                // A failure clears the address instead of leaving one that does not match the
                // location. A superseded lookup leaves the address of whatever replaced it.
                if (!cts.IsCancellationRequested)
                    Address = null;
            }
            finally
            {
                // Only the newest lookup clears the flag and the field. If lookup A is superseded
                // by B, A finds B stored, leaves the field alone and keeps UpdatingAddress true
                // for B.
                if (Interlocked.CompareExchange(ref _addressUpdateCancel, null, cts) == cts)
                    UpdatingAddress = false;

                cts.Dispose();
            }
        }

        /// <summary>
        /// Works in tile coordinates at zoom 10. The location is taken relative to the area center
        /// and rotated by the negative area rotation, converted from degrees to radians, so it
        /// lines up with the area's axes. It is then shifted by half the extent, so inside means
        /// strictly between zero and the extent on both axes; a location exactly at the center
        /// lands at half the extent and is inside, while one on an edge counts as out.
        /// </summary>
        private void UpdateLocationOutOfBounds()
        {
            const int zoom = 10;
            var pixelsPerMetre = 1 / GeographicTileSpaceConverter.MetresPerPixel(Parameters.AreaCenter.Latitude, zoom);

            // area center tile location
            var areaCenter = GeographicTileSpaceConverter.GetTileLocation(Parameters.AreaCenter, zoom);
            // pixel size of area relative to area center
            var halfAreaSizePx = Parameters.AreaSize * pixelsPerMetre / 256;

            // location tile location centered around the area center
            var location = GeographicTileSpaceConverter.GetTileLocation(Parameters.CurrentGeoLocation, zoom);

            // dvec2 relative to area center
            location = (location - areaCenter).Rotated(-Parameters.AreaRotation * MathD.Pi / 180);
            // halfAreaSizePx holds the full extent in tile units, so adding half of it moves the
            // area's corner to the origin.
            location += halfAreaSizePx / 2;

            LocationOutOfBounds = !(location.x > 0 && location.x < halfAreaSizePx.x)
                || !(location.y > 0 && location.y < halfAreaSizePx.y);
        }

        /// <summary>
        /// Only faults are logged and reported; cancelled tasks and empty results raise no
        /// QueryError.
        /// </summary>
        private void HandleQueryTaskError(Task task)
        {
            if (task.Status == TaskStatus.Faulted)
            {
                _logger.LogException(task.Exception.InnerException);
                QueryError?.Invoke(this, new UnobservedTaskExceptionEventArgs(task.Exception));
            }
        }
    }
}
