/*
 * Edits the proxy part of the project settings in memory and writes them to disk only on Save.
 * Each setter changes the shared WebProxySettings object directly and raises a change
 * notification, which the OnPropertyChanged override turns into an unsaved-changes flag. The
 * connection test reads the same object, so it uses edits that have not been saved yet.
 */
namespace Eltador.ViewModels.GeneralSettings;

using System.Threading;
using System.Threading.Tasks;
using Eltador.License;

public class NetworkSettingsViewModel : ObservableObject
{
	private readonly IProjectSettings _projectSettings;
	private readonly ILicenseServerConnectionTester _licenseServerConnectionTester;
	private readonly IDataValidator _dataValidator;
	private bool _unsavedChanges;
	private bool _hasConnectionError;

	public NetworkSettingsViewModel(IProjectSettings projectSettings, ILicenseServerConnectionTester licenseServerConnectionTester, IDataValidator dataValidator)
	{
		_projectSettings = projectSettings;
		_licenseServerConnectionTester = licenseServerConnectionTester;
		_dataValidator = dataValidator;
	}

	public CancellationTokenSource? WindowClosedTokenSource { get; private set; }

	public bool IsUseSystemProxyEnabled
	{
		get => _projectSettings.WebProxySettings.UseSystemProxy;
		set
		{
			if (_projectSettings.WebProxySettings.UseSystemProxy == value)
				return;
			_projectSettings.WebProxySettings.UseSystemProxy = value;
			RaisePropertyChanged();
		}
	}

	public string? ProxyUrlString
	{
		get => _projectSettings.WebProxySettings.Url;
		set
		{
			if (_projectSettings.WebProxySettings.Url == value)
				return;

			// A blank URL is still stored, but the validator is notified first.
			if (string.IsNullOrWhiteSpace(value))
			{
				_dataValidator.NotifyError("");
			}

			_projectSettings.WebProxySettings.Url = value;
			RaisePropertyChanged();
		}
	}

	public short? ProxyPort
	{
		get => _projectSettings.WebProxySettings.Port;
		set
		{
			// A null port is ignored, so clearing the field keeps the last stored port.
			if (value == null)
				return;
			if (_projectSettings.WebProxySettings.Port == value)
				return;
			_projectSettings.WebProxySettings.Port = (short)value;
			RaisePropertyChanged();
		}
	}

	public string? ProxyUserName
	{
		get => _projectSettings.WebProxySettings.Username;
		set
		{
			if (_projectSettings.WebProxySettings.Username == value)
				return;
			_projectSettings.WebProxySettings.Username = value;
			RaisePropertyChanged();
		}
	}

	public string? Password
	{
		get => _projectSettings.WebProxySettings.Password;
		set
		{
			if (_projectSettings.WebProxySettings.Password == value)
				return;

			_projectSettings.WebProxySettings.Password = value;
			RaisePropertyChanged();
		}
	}

	public bool HasConnectionError
	{
		get => _hasConnectionError;
		private set => SetProperty(ref _hasConnectionError, value);
	}

	protected override void OnPropertyChanged(string? propertyName)
	{
		base.OnPropertyChanged(propertyName);
		// The connection-error flag is excluded, so running a test alone never makes Save write
		// the settings.
		if (propertyName is not nameof(HasConnectionError))
			_unsavedChanges = true;
	}

	public void Save()
	{
		// Writes only when a notified property has changed since the last save, then clears the
		// flag.
		if (_unsavedChanges)
		{
			_projectSettings.Save();
			_unsavedChanges = false;
		}
	}

	public async Task<ConnectionTestResult> TestAsync(CancellationToken cancellationToken = default)
	{
		var result = await _licenseServerConnectionTester.PingWithProxyAsync(_projectSettings.WebProxySettings, cancellationToken);
		// Only the Error state counts as a failure; any other state clears the flag.
		HasConnectionError = result.ConnectionTestState is ConnectionTestState.Error;
		return result;
	}

	public void SetToken(CancellationTokenSource tokenSource)
	{
		// Stores the source without raising a change notification.
		WindowClosedTokenSource = tokenSource;
	}
}
