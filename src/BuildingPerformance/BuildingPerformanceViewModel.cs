/*
 * Tracks the license state for the thermal comfort and energy analysis panel, and offers a command
 * that cancels a running analysis. The constructor starts a license session request without
 * waiting for it. That request can end on a timeout or through CancelLicenseSession, which share
 * one linked token. Session change events then set HasLicense and LicenseError, and Dispose
 * releases the session if one was obtained.
 */
using System.ComponentModel;
using Autofac;
using Eltador.License.Services;
using Eltador.ViewModels.Licensing;

namespace Eltador.ViewModels.BuildingPerformance;

public sealed class BuildingPerformanceViewModel : ObservableObject, IDisposable
{
    private readonly IChaosSessionManager _sessionManager;
    private readonly IBuildingPerformanceEngine _buildingPerformanceEngine;
    private readonly ILogger _logger;
    private readonly CancellationTokenSource _licenseCts = new();
    private IProductSession? _session;
    private string _title = Localization.BuildingPerformance.ThermalComfort_EnergyPerformanceAnalysis_Title;
    /// <summary>
    /// Starts as true, so the panel counts as licensed until a session event reports otherwise.
    /// </summary>
    private bool _hasLicense = true;
    private ChaosLicenseError? _licenseError;

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public bool HasLicense
    {
        get => _hasLicense;
        private set => SetProperty(ref _hasLicense, value);
    }

    public ChaosLicenseError? LicenseError
    {
        get => _licenseError;
        private set => SetProperty(ref _licenseError, value);
    }

    public RelayCommand CancelAnalysisCommand { get; }

    public BuildingPerformanceViewModel(
        IChaosSessionManager sessionManager,
        IBuildingPerformanceEngine buildingPerformanceEngine,
        IApplicationState applicationState,
        ILogger logger)
    {
        _sessionManager = sessionManager;
        _buildingPerformanceEngine = buildingPerformanceEngine;
        _logger = logger;
        
        // The subscription's lifetime is tied to the application state's mode lifetime, not to
        // this view model.
        sessionManager.ProductSessionChanged += WeakEventHandler.Build<ProductSessionChangedEventArgs>(
            OnLicenseSessionUpdated,
            applicationState.CurrentModeSubscriptionLifetime,
            h => _sessionManager.ProductSessionChanged -= h);

        // Not awaited: license state arrives later through ProductSessionChanged.
        _ = CreateSessionAsync();
        
        CancelAnalysisCommand = new RelayCommand(_ => _buildingPerformanceEngine.CancelAnalysis());
    }

    private async Task CreateSessionAsync()
    {
        // Linked token: the request ends on LicenseTimeout.Default or when CancelLicenseSession
        // cancels _licenseCts, whichever comes first.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(_licenseCts.Token);
        timeoutCts.CancelAfter(LicenseTimeout.Default);

        try
        {
            _logger.LogInformation($"Calling {nameof(IChaosSessionManager)}.{nameof(IChaosSessionManager.BeginSessionAsync)}('{ProductId.Impact}')...");
            // ConfigureAwait(false) lets _session be assigned off the calling context.
            _session = await _sessionManager.BeginSessionAsync(ProductId.Impact, timeoutCts.Token).ConfigureAwait(false);
            _logger.LogInformation($"{nameof(IChaosSessionManager)}.{nameof(IChaosSessionManager.BeginSessionAsync)}('{ProductId.Impact}') successfully returned {nameof(IProductSession)} with ProductId: {_session?.ProductId}; State: {_session?.State}; Error: {_session?.Error};");
        }
        catch (OperationCanceledException)
        {
            // Whether by timeout or by explicit cancellation, _session stays null here.
            _logger.LogWarning("License session engagement was canceled.");
        }
        catch (Exception e)
        {
            // Other failures are logged and rethrown into the task that the constructor discarded.
            _logger.LogException(e);
            throw;
        }
    }

    public void CancelLicenseSession()
    {
        // Cancelling first reaches a pending BeginSessionAsync through the linked token before the
        // source is disposed.
        _licenseCts.Cancel();
        _licenseCts.Dispose();
    }

    private void OnLicenseSessionUpdated(object? sender, ProductSessionChangedEventArgs e)
    {
        // While _session is null (still pending, cancelled or failed), events from any session
        // update the state, and afterwards only events for this view model's own session do.
        if (_session is null || ReferenceEquals(e.Session, _session))
        {
            // Only ProductSessionState.Active counts as licensed, and every other state clears the
            // flag.
            HasLicense = e.Session.State is ProductSessionState.Active;
            LicenseError = e.Session.Error;
        }
    }

    public void Dispose()
    {
        _session?.Dispose();
    }
}
