/*
 * Presents account, license-server and telemetry state for a settings screen and runs login and
 * logout against the account manager. The constructor maps the stored telemetry mode onto two
 * checkboxes, starts a one-off initialization task and subscribes to account, license-session and
 * endpoint changes. Event handlers post their refresh work through the dispatcher, and
 * OnPropertyChanged writes checkbox changes back into the telemetry setting. LoginAsync and
 * LogoutAsync start the account-manager call and a wait for the target state together, so that a
 * state reached while the call is still running is not missed.
 */
using Eltador.Accounts.Services;
using Eltador.BasicTypes;
using Eltador.EltadorSettings;
using System;
using System.Threading.Tasks;
using System.Threading;
using Eltador.License.Services;
using Eltador.License.Utils;
using Eltador.EltadorSettings.Setting;
using Eltador.Integration.Utils;
using System.Reactive.Disposables;

namespace Eltador.ViewModels.Settings
{
    /// <summary>
    /// Settings for accounts
    /// </summary>
    public partial class AccountSettingsViewModel : ObservableObject
    {
        #region private members

        private readonly IChaosAccountManager _chaosAccountManager;
        private readonly ICgAuthInfoProvider _authInfoProvider;
        private readonly IChaosSessionManager _sessionManager;
        private readonly IProjectSettings _projectSettings;
        private readonly ILogger _logger;
        private readonly IDispatcher _dispatcher;
        /// <summary>
        /// Created once by the constructor and shared by every EnsureInitializedAsync caller, so
        /// initialization runs only once.
        /// </summary>
        private readonly Task _initializeTask;

        #endregion

        #region Properties displaying account properties

        private bool _isLoginServiceAvailable;
        public bool IsLoginServiceAvailable
        {
            get => _isLoginServiceAvailable;
            private set => SetProperty(ref _isLoginServiceAvailable, value);
        }

        private string? _loggedInUser;
        public string? LoggedInUser
        {
            get => _loggedInUser;
            private set => SetProperty(ref _loggedInUser, value);
        }

        private string? _loggedInEmailAddress;
        public string? LoggedInEmailAddress
        {
            get => _loggedInEmailAddress;
            private set => SetProperty(ref _loggedInEmailAddress, value);
        }

        private bool _isAuthenticating;
        public bool IsAuthenticating
        {
            get => _isAuthenticating;
            private set => SetProperty(ref _isAuthenticating, value);
        }

        private bool _isUserLoggedIn;
        public bool IsUserLoggedIn
        {
            get => _isUserLoggedIn;
            private set => SetProperty(ref _isUserLoggedIn, value);
        }

        #endregion

        #region Properties displaying license server availability

        private Uri? _licenseServerUri;
        public Uri? LicenseServerUri
        {
            get => _licenseServerUri;
            private set => SetProperty(ref _licenseServerUri, value);
        }

        private bool _isLicenseServerAvailable;
        public bool IsLicenseServerAvailable
        {
            get => _isLicenseServerAvailable;
            private set => SetProperty(ref _isLicenseServerAvailable, value);
        }

        private bool _isLicenseServerLocal;
        public bool IsLicenseServerLocal
        {
            get => _isLicenseServerLocal;
            private set => SetProperty(ref _isLicenseServerLocal, value);
        }

        #endregion

        #region Usage Statistics Settings

        // Setting for managing telemetry settings, into which the UI settings will be written
        private ICurrentSingleSetting<TelemetryMode> Telemetry { get; }

        /// <summary>
        /// Gets or sets whether the user is allowing telemetry information, which will not contain any personal information
        /// </summary>
        private bool _sendAnonymizedUsageData;
        public bool SendAnonymizedUsageData
        {
            get => _sendAnonymizedUsageData;
            set => SetProperty(ref _sendAnonymizedUsageData, value);
        }

        /// <summary>
        /// Gets or sets whether the user is allowing telemetry information, which might contain personal or machine-specific data
        /// </summary>
        private bool _sendPersonalizedUsageData;
        public bool SendPersonalizedUsageData
        {
            get => _sendPersonalizedUsageData;
            set => SetProperty(ref _sendPersonalizedUsageData, value);
        }

        #endregion

        public Task EnsureInitializedAsync(CancellationToken cancellationToken = default)
        {
            // WaitAsync lets a caller stop waiting through its own token without cancelling the
            // shared initialization task.
            return _initializeTask.WaitAsync(cancellationToken);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AccountSettingsViewModel"/> class.
        /// </summary>
        public AccountSettingsViewModel(
            IChaosAccountManager chaosAccountManager,
            ICgAuthInfoProvider authInfoProvider,
            IChaosSessionManager sessionManager,
            IProjectSettings projectSettings,
            ISettingsDataProvider settingsDataProvider,
            IDispatcher dispatcher,
            ILogger logger)
        {
            _chaosAccountManager = chaosAccountManager;
            _authInfoProvider = authInfoProvider;
            _sessionManager = sessionManager;
            _projectSettings = projectSettings;
            _logger = logger;
            _dispatcher = dispatcher;

            // Binds the view model to the Telemetry setting in the current settings data; the UI
            // checkboxes are derived from and written back into this one value.
            Telemetry = SettingsPropertyCreator.CreateProperty<Setting.Telemetry, TelemetryMode>(settingsDataProvider.CurrentSettingsData);

            // Writes the backing fields directly, not the properties, so OnPropertyChanged does
            // not run and the value just read is not written straight back. A mode other than
            // these three cases leaves both flags false.
            switch (Telemetry.ActiveValue)
            {
                case TelemetryMode.OFF:
                    _sendAnonymizedUsageData = false;
                    _sendPersonalizedUsageData = false;
                    break;
                case TelemetryMode.ANONYMOUS:
                    _sendAnonymizedUsageData = true;
                    _sendPersonalizedUsageData = false;
                    break;
                case TelemetryMode.PERSONAL:
                    _sendAnonymizedUsageData = true;
                    _sendPersonalizedUsageData = true;
                    break;
            }

            // Started before the event handlers below are attached, so a change that happens
            // during this window is picked up only by the initial refresh inside InitializeAsync.
            _initializeTask = InitializeAsync();

            // Each subscription goes through WeakEventHandler with a lambda that detaches the
            // handler from its source.
            _chaosAccountManager.StateChanged += WeakEventHandler.Build<AccountStateChangedEventArgs>(
                OnAccountStateChanged,
                this,
                h => _chaosAccountManager.StateChanged -= h);

            _chaosAccountManager.AccountChanged += WeakEventHandler.Build<AccountChangedEventArgs>(
                OnAuthenticationChanged,
                this,
                h => _chaosAccountManager.AccountChanged -= h);

            _sessionManager.LicenseSessionChanged += WeakEventHandler.Build<LicenseSessionChangedEventArgs>(
                OnLicenseSessionChanged,
                this,
                h => _sessionManager.LicenseSessionChanged -= h);

            // A change of the web-services endpoint refreshes the user details through the same
            // handler used for account changes.
            PropertyChangedWeakEventManager.AddHandler(_projectSettings, OnAuthenticationChanged, this, nameof(IProjectSettings.WebservicesEndpoint));
        }

        #region Usage Statistics Methods

        /// <summary>
        /// Raises the property change notification and writes the usage data choice into the telemetry setting.
        /// </summary>
        /// <param name="propertyName">name of the property</param>
        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == nameof(SendAnonymizedUsageData) || propertyName == nameof(SendPersonalizedUsageData))
            {
                // Anonymized data is the master switch: clearing it forces OFF and also clears the
                // personalized flag. That assignment re-enters this method, which takes this
                // branch again and sets OFF again.
                if (!SendAnonymizedUsageData)
                {
                    Telemetry.ActiveValue = TelemetryMode.OFF;
                    SendPersonalizedUsageData = false;
                    return;
                }
                // Example: anonymized true and personalized false gives ANONYMOUS; both true gives
                // PERSONAL.
                if (SendAnonymizedUsageData && !SendPersonalizedUsageData)
                {
                    Telemetry.ActiveValue = TelemetryMode.ANONYMOUS;
                    return;
                }
                if (SendAnonymizedUsageData && SendPersonalizedUsageData)
                {
                    Telemetry.ActiveValue = TelemetryMode.PERSONAL;
                    return;
                }

                throw new InvalidOperationException("Invalid telemetry mode combination");
            }
        }

        #endregion

        private async Task InitializeAsync()
        {
            await _chaosAccountManager.EnsureInitializedAsync();

            // When the account manager is still Uninitialized after its own initialization, none
            // of the displayed properties are refreshed here.
            if (_chaosAccountManager.State == AccountState.Uninitialized)
            {
                return;
            }

            UpdateLoginServiceState();
            UpdateUserDetails();
            // The license information is fetched last because it may await a status request to the
            // auth info provider.
            await UpdateLicenseServerInfoAsync();
        }

        private void OnAccountStateChanged(object? sender, EventArgs e)
        {
            // Event handlers only post the refresh, so the properties change on the dispatcher and
            // not on the thread that raised the event.
            _dispatcher.Post(UpdateLoginServiceState);
        }

        private void OnAuthenticationChanged(object? sender, EventArgs e)
        {
            _dispatcher.Post(UpdateUserDetails);
        }

        public async Task LoginAsync(CancellationToken cancellationToken = default)
        {
            // Already authenticated means there is nothing to do; IsAuthenticating stays
            // untouched.
            if (_chaosAccountManager.State == AccountState.Authenticated)
            {
                return;
            }

            IsAuthenticating = true;
            try
            {
                // A linked source lets the state wait be cancelled on its own when the login call
                // fails, while the caller's token still cancels both.
                using var waitCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                var loginTask = _chaosAccountManager.LoginAsync(cancellationToken);
                // The wait is started before awaiting the login so that a switch to Authenticated
                // during the login call is still observed.
                var waitTask = _chaosAccountManager.WaitForStateAsync(AccountState.Authenticated, waitCts.Token);
                try
                {
                    await loginTask;
                }
                catch
                {
                    // Cancelling the wait on failure keeps it from waiting for a state that will
                    // not arrive; the original exception is then rethrown.
                    waitCts.Cancel();
                    throw;
                }
                await waitTask;

                // Refreshed directly here because the caller is awaiting it, in addition to any
                // refresh posted by the account-changed handler.
                UpdateUserDetails();
            }
            catch (Exception e)
            {
                // Every failure of the login or the wait, cancellation included, is logged and
                // then rethrown to the caller.
                _logger.LogException(e, "Chaos SSO login error");
                throw;
            }
            finally
            {
                IsAuthenticating = false;
            }
        }

        private async Task UpdateLicenseServerInfoAsync(
            ILicenseSession? licenseSession = null)
        {
            // A session passed in by the caller is used as is; otherwise the session manager is
            // asked for the Eltador product session, and null is used when it has none.
            licenseSession ??= _sessionManager.TryGetLicenseSession(ProductId.Eltador, out var session)
                ? session
                : null;

            if (licenseSession != null
                && licenseSession.State == LicenseSessionState.Authorized)
            {
                var licenseServerUrl = licenseSession.License?.LicenseServerUrl;
                if (!string.IsNullOrEmpty(licenseServerUrl))
                {
                    LicenseServerUri = new Uri("http://" + licenseServerUrl);
                    IsLicenseServerLocal = EndPointUtils.IsLoopbackOrAny(LicenseServerUri?.Host);
                    // The server is reported as available straight from the authorized session,
                    // with no status request.
                    IsLicenseServerAvailable = true;
                    return;
                }
            }

            // Fallback without an authorized session or license URL: take the URL from the auth
            // info settings. A missing or blank host also counts as local, and availability comes
            // from the provider's status check.
            LicenseServerUri = _authInfoProvider.Settings?.Url;
            IsLicenseServerLocal = EndPointUtils.IsLoopbackOrAny(LicenseServerUri?.Host)
                || string.IsNullOrWhiteSpace(LicenseServerUri?.Host);
            var status = await _authInfoProvider.GetStatusAsync();
            IsLicenseServerAvailable = status == AvailabilityStatus.Available;
        }

        private void UpdateLoginServiceState()
        {
            // The login service counts as available only when the account state is Authenticated
            // or Anonymous; any other state, for example Uninitialized, reports it unavailable.
            IsLoginServiceAvailable = _chaosAccountManager.State is AccountState.Authenticated or AccountState.Anonymous;
        }

        private void UpdateUserDetails()
        {
            var user = _chaosAccountManager.Account;
            if (user != null)
            {
                IsUserLoggedIn = true;
                // The display name is first and last name joined by a space. Example: "A" and "B"
                // give "A B"; a null part is concatenated as an empty string.
                LoggedInUser = user.FirstName + " " + user.LastName;
                LoggedInEmailAddress = user.Email;
            }
            else
            {
                IsUserLoggedIn = false;
                LoggedInUser = null;
                LoggedInEmailAddress = null;
            }
        }

        public async Task LogoutAsync(CancellationToken cancellationToken = default)
        {
            // Returns early only for Anonymous; any other state goes through the logout call and
            // waits for Anonymous.
            if (_chaosAccountManager.State == AccountState.Anonymous)
            {
                return;
            }

            // Same pattern as LoginAsync: the wait is started before the call and cancelled if the
            // call throws. No logging and no busy flag are used here.
            using var waitCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var logoutTask = _chaosAccountManager.LogoutAsync(cancellationToken);
            var waitTask = _chaosAccountManager.WaitForStateAsync(AccountState.Anonymous, waitCts.Token);
            try
            {
                await logoutTask;
            }
            catch
            {
                waitCts.Cancel();
                throw;
            }
            await waitTask;
        }
    }
}
