/*
 * Backs the account settings view. It tracks sign-in against whichever OAuth provider the
 * project's webservices endpoint selects, loads the user's name and email, builds the license
 * list, and redeems promo codes. The constructor starts user details, licenses and the client
 * license loading without awaiting them. It then subscribes weakly to license selection, to both
 * providers' authentication changes and to endpoint changes. Those events are posted to the
 * dispatcher, where they re-raise the login properties and reload licenses; user details reload
 * only when the sender is the project settings object.
 */
using System.Diagnostics.CodeAnalysis;
using Eltador.AssetDeployment2.Client;
using Eltador.EltadorSettings;
using Eltador.License;
using Eltador.License.Dto;
using Eltador.Localization;
using Eltador.MaterialDeployment.Adapter.Clients;
using Eltador.PromoCodes;
using Eltador.UserAccounts;
using Eltador.ViewModels.License;
using CancellationToken = System.Threading.CancellationToken;
using Task = System.Threading.Tasks.Task;

namespace Eltador.ViewModels;

public class AccountSettingsViewModel : ObservableObject
{
	private readonly IAccessCodeClient _materialAccessCodeApiClient;
	private readonly IAccessCodeApiClient _assetAccessCodeApiClient;
	private readonly IPromoCodeStorage _promoCodeStorage;
	private readonly IEltadorLicense _license;
	private readonly ChaosOAuthProviders _chaosOAuthProviders;
	private readonly IProjectSettings _projectSettings;
	private readonly ILicenseKeyStorageWrapper _licenseKeyStorageWrapper;
	private readonly ILicenseInformationProvider _licenseInformationProvider;
	private readonly ILogger _logger;
	private readonly IDispatcher _dispatcher;
	private string? _loggedInUser;
	private string? _loggedInEmailAddress;
	private bool _isAuthenticating;
	private string? _promoCodeError;
	private LicenseViewModel? _clientLicense;
	private LicenseViewModel[] _licenses;
	private bool _isLoadingLicenses;

	/// <summary>
	/// Lets nullable analysis treat LoggedInUser as non-null when this is true; the value itself
	/// comes only from the current provider's token, and no token counts as logged out.
	/// </summary>
	[MemberNotNullWhen(true, nameof(LoggedInUser))]
	public bool IsUserLoggedIn => OAuthProvider.AccessTokenInfo?.Validate() ?? false;

	/// <summary>
	/// Reports expiry only when a token exists and its expiry is at or before now, so a logged-out
	/// user reads as not expired.
	/// </summary>
	public bool HasTokenExpired => OAuthProvider.AccessTokenInfo?.ExpiresAt is { } expiresAt && expiresAt <= DateTimeOffset.Now;

	public string? PromoCodeError
	{
		get => _promoCodeError;
		private set
		{
			// SetProperty returns true only on a real change, so HasPromoCodeError is re-notified
			// only when the error text actually changed.
			if (SetProperty(ref _promoCodeError, value))
			{
				RaisePropertyChanged(nameof(HasPromoCodeError));
			}
		}
	}

	public LicenseViewModel? ClientLicense
	{
		get => _clientLicense;
		private set => SetProperty(ref _clientLicense, value);
	}

	public LicenseViewModel[] Licenses
	{
		get => _licenses;
		private set => SetProperty(ref _licenses, value);
	}

	public bool IsLoadingLicenses
	{
		get => _isLoadingLicenses;
		private set => SetProperty(ref _isLoadingLicenses, value);
	}

	public string? LoggedInUser
	{
		get => _loggedInUser;
		private set => SetProperty(ref _loggedInUser, value);
	}

	public string? LoggedInEmailAddress
	{
		get => _loggedInEmailAddress;
		private set => SetProperty(ref _loggedInEmailAddress, value);
	}

	public bool IsAuthenticating
	{
		get => _isAuthenticating;
		private set => SetProperty(ref _isAuthenticating, value);
	}

	public bool HasPromoCodeError => !string.IsNullOrEmpty(PromoCodeError);

	/// <summary>
	/// Every endpoint other than Production uses the sandbox provider; it is re-evaluated on each
	/// access, so an endpoint switch changes which provider every method talks to.
	/// </summary>
	private ChaosOAuthProvider OAuthProvider => _projectSettings.WebservicesEndpoint != EltadorSettings.PluginEndpointType.Production
		? _chaosOAuthProviders.Sandbox
		: _chaosOAuthProviders.Production;

	public ICurrentSingleSetting<bool> SendPersonalizedUsageData { get; }
	public string MachineFingerprint { get; }

	public AccountSettingsViewModel(
		IAccessCodeClient materialAccessCodeApiClient,
		IAccessCodeApiClient assetAccessCodeApiClient,
		IPromoCodeStorage promoCodeStorage,
		IEltadorLicense license,
		ChaosOAuthProviders chaosOAuthProviders,
		IProjectSettings projectSettings,
		ISettingsDataProvider settingsDataProvider,
		IFingerprintProvider fingerprintProvider,
		ILicenseKeyStorageWrapper licenseKeyStorageWrapper,
		ILicenseInformationProvider licenseInformationProvider,
		IDispatcher dispatcher,
		ILogger logger)
	{
		_materialAccessCodeApiClient = materialAccessCodeApiClient;
		_assetAccessCodeApiClient = assetAccessCodeApiClient;
		_promoCodeStorage = promoCodeStorage;
		_license = license;
		_chaosOAuthProviders = chaosOAuthProviders;
		_projectSettings = projectSettings;
		_licenseKeyStorageWrapper = licenseKeyStorageWrapper;
		_licenseInformationProvider = licenseInformationProvider;
		_logger = logger;
		_dispatcher = dispatcher;
		SendPersonalizedUsageData = SettingsPropertyCreator.CreateProperty<Setting.SendPersonalizedUsageData, bool>(settingsDataProvider.CurrentSettingsData);
		// Not awaited, so the constructor returns while user details, and later licenses and the
		// client license, load in the background.
		UpdateUserDetailsAsync();

		MachineFingerprint = Convert.ToBase64String(fingerprintProvider.GetFingerprint());

		UpdateLicensesAsync();
		// Weak subscriptions do not keep this view model alive through the event sources; the
		// lambda is what detaches the handler.
		_license.SelectedLicenseChanged += WeakEventHandler.Build(OnSelectedLicenseChanged, this, handler => _license.SelectedLicenseChanged -= handler);
		// Both providers are subscribed because OAuthProvider can switch between them when the
		// endpoint changes.
		chaosOAuthProviders.Production.AuthenticationChanged += WeakEventHandler.Build(OnAuthenticationChanged, this, handler => chaosOAuthProviders.Production.AuthenticationChanged -= handler);
		chaosOAuthProviders.Sandbox.AuthenticationChanged += WeakEventHandler.Build(OnAuthenticationChanged, this, handler => chaosOAuthProviders.Sandbox.AuthenticationChanged -= handler);

		// Only WebservicesEndpoint changes reach this handler; the authentication handler is
		// reused because changing the endpoint changes the active provider.
		PropertyChangedWeakEventManager.AddHandler(_projectSettings, OnAuthenticationChanged, this, nameof(IProjectSettings.WebservicesEndpoint));

		UpdateClientLicenseAsync();
	}

	private void OnAuthenticationChanged(object? sender, EventArgs e)
	{
		// Posting runs the notifications and the refreshes on the dispatcher rather than on the
		// thread that raised the event.
		_dispatcher.Post(() =>
		{
			RaisePropertyChanged(nameof(IsUserLoggedIn));
			RaisePropertyChanged(nameof(HasTokenExpired));

			if (sender == _projectSettings)
			{
				UpdateUserDetailsAsync();
			}

			UpdateLicensesAsync();
		});
	}

	private void OnSelectedLicenseChanged(object? sender, EventArgs e)
	{
		_dispatcher.Post(() =>
		{
			UpdateClientLicenseAsync();
			UpdateLicensesAsync();
		});
	}

	/// <summary>
	/// Waits for license initialization before reading SelectedLicense; only the two D2C
	/// subscription types produce a ClientLicense, and any other type clears it to null.
	/// </summary>
	private async Task UpdateClientLicenseAsync()
	{
		await _license.EnsureInitializedAsync();
		ClientLicense = _license.SelectedLicense.LicenseData.Type switch
		{
			LicenseType.D2CSubscription or LicenseType.D2CMonthlySubscription => new LicenseViewModel(_license, _license.SelectedLicense),
			_                                                                 => null
		};
	}

	/// <summary>
	/// Pairs each stored license key with its storage location, fetches each key's info, and names
	/// licenses by type plus a 1-based index within that type. For example, keys A and B of type T
	/// and C of type U become "&lt;T&gt; 1", "&lt;T&gt; 2" and "&lt;U&gt; 1". The finally block
	/// clears IsLoadingLicenses even when a lookup fails.
	/// </summary>
	public async Task UpdateLicensesAsync()
	{
		IsLoadingLicenses = true;
		try
		{
			await _license.EnsureInitializedAsync();

			// All lookups run concurrently; if any one of them fails, the whole update throws and
			// Licenses keeps its previous value.
			var licenses = await Task.WhenAll((await _licenseKeyStorageWrapper.GetExtendedLicenseListAsync(_license.AllLicenses))
				.Select(async licenseKey =>
				{
					var licenseInfo = await _licenseInformationProvider.GetLicenseAsync(licenseKey.FirstValue);
					return new LicenseInfo
					{
						LicenseKey = licenseKey.FirstValue,
						LicenseId = licenseInfo.LicenseId,
						LicenseData = licenseInfo.LicenseData,
						LicenseStatus = licenseInfo.LicenseStatus,
						LicenseKeyStorageLocation = licenseKey.SecondValue
					};
				}));

			var groupedLicenses = licenses.GroupBy(l => l.LicenseData.Type);

			Licenses = groupedLicenses
				.SelectMany(g => g.Select((license, groupIndex) => new LicenseViewModel(_license, license, $"{LicenseViewModel.LicenseTypeDisplayString(license.LicenseData.Type)} {groupIndex + 1}",
					licenses.Any(l => l.LicenseKeyStorageLocation < license.LicenseKeyStorageLocation))))
				.OrderBy(lvm => lvm.LicenseInfo.LicenseKeyStorageLocation)
				.ToArray();
		}
		finally
		{
			IsLoadingLicenses = false;
		}
	}

	/// <summary>
	/// Logs in first, then updates licenses and user details concurrently. The token only stops the
	/// wait on the license update, not the update itself. Errors are logged and rethrown, and the
	/// finally block always clears IsAuthenticating.
	/// </summary>
	public async Task LoginAsync(CancellationToken cancellationToken = default)
	{
		IsAuthenticating = true;
		try
		{
			var token = await OAuthProvider.LoginAsync(cancellationToken);
			var licenseUpdateTask = _license.UpdateAsync().WaitAsync(cancellationToken);
			await Task.WhenAll(UpdateUserDetailsAsync(token, cancellationToken), licenseUpdateTask);
		}
		catch (Exception ex)
		{
			_logger.LogException(ex, "Chaos SSO login error");
			throw;
		}
		finally
		{
			IsAuthenticating = false;
		}
	}

	/// <summary>
	/// Fetches details only when the provider returns a token; without one, the current name and
	/// email are left as they are.
	/// </summary>
	private async Task UpdateUserDetailsAsync()
	{
		IsAuthenticating = true;
		try
		{
			if (await OAuthProvider.GetSafeAccessTokenAsync() is { } token)
			{
				await UpdateUserDetailsAsync(token);
			}
		}
		finally
		{
			IsAuthenticating = false;
		}
	}

	/// <summary>
	/// Any failure, including cancellation, sets both name and email to the generic unknown text
	/// instead of throwing, so LoginAsync never sees it.
	/// </summary>
	private async Task UpdateUserDetailsAsync(OAuthTokenInfo token, CancellationToken cancellationToken = default)
	{
		try
		{
			var (userName, emailAddress) = await OAuthProvider.GetUserInfoAsync(token, cancellationToken);
			LoggedInUser = userName;
			LoggedInEmailAddress = emailAddress;
		}
		catch (Exception ex)
		{
			_logger.LogException(ex, "Could not retrieve user's identity details.");
			LoggedInUser = LoggedInEmailAddress = Miscellaneous.Generic_UnknownItem_Name;
		}
	}

	public void Logout()
	{
		OAuthProvider.Logout();
		LoggedInUser = LoggedInEmailAddress = null;
	}

	/// <summary>
	/// Checks the code against the asset and material services and stores it only where it is both
	/// valid and new. Neither service valid gives the invalid-code error; valid but already stored
	/// gives the already-redeemed error. For example, a code valid for both but already in the
	/// asset set returns (false, true). Any exception sets the generic error and is rethrown.
	/// </summary>
	public async Task<(bool ValidAssetCode, bool ValidMaterialCode)> RedeemPromoCodeAsync(string promoCode, CancellationToken cancellationToken = default)
	{
		try
		{
			// Lowercasing makes codes that differ only in case query and store as the same code.
			var normalizedPromoCode = promoCode.ToLowerInvariant();

			var gettingAssetState = _assetAccessCodeApiClient.GetStateAsync(normalizedPromoCode, cancellationToken);
			var validateMaterialCodeTask = _materialAccessCodeApiClient.GetStateAsync(normalizedPromoCode, cancellationToken);

			// Both requests start before either is awaited, so they run concurrently.
			var isValidAssetCode = (await gettingAssetState).IsValid;
			bool isValidMaterialCode = (await validateMaterialCodeTask).IsValid;

			if (!isValidAssetCode && !isValidMaterialCode)
			{
				PromoCodeError = Licensing.PromoCode_InvalidCode_HelpText;
				return (false, false);
			}

			var storedCodes = _promoCodeStorage.LoadPromoCodes();
			// Short-circuiting adds the code only to the collection whose service accepted it, and
			// Add's result decides whether it counts as new.
			var addedAssetCode = isValidAssetCode && storedCodes.AssetCodes.Add(normalizedPromoCode);
			var addedMaterialCode = isValidMaterialCode && storedCodes.MaterialCodes.Add(normalizedPromoCode);
			if (addedAssetCode || addedMaterialCode)
			{
				_promoCodeStorage.StorePromoCodes(storedCodes);
				return (addedAssetCode, addedMaterialCode);
			}

			PromoCodeError = Licensing.PromoCode_AlreadyRedeemed_HelpText;
			return (false, false);
		}
		catch (Exception ex)
		{
			PromoCodeError = Licensing.PromoCode_GenericError_HelpText;
			_logger.LogException(ex);
			throw;
		}
	}

	public void ClearPromoCodeError()
	{
		PromoCodeError = null;
	}
}
