/*
 * Holds the license acceptance choices and maps two usage-data checkboxes onto a single telemetry
 * setting. The constructor derives both checkboxes from the stored telemetry mode. Every later
 * change to either checkbox is written back through the OnPropertyChanged override.
 */
namespace Eltador.ViewModels.License;

using System;
using BasicTypes;
using EltadorSettings;
using Localization;

public class LicenseAcceptanceViewModel : ObservableObject
{
	private bool _isEulaAccepted;
	private bool _isGcppAccepted;
	private bool _sendAnonymizedUsageData;
	private bool _sendPersonalizedUsageData;

	private ICurrentSingleSetting<TelemetryMode> Telemetry { get; }

	public LicenseAcceptanceViewModel(ISettingsDataProvider settingsDataProvider, IVersionReader versionReader)
	{
		HeaderMessage = string.Format(Licensing.LicenseAcceptance_Header, versionReader.ReadTechnicalVersion());
		Telemetry = SettingsPropertyCreator.CreateProperty<Setting.Telemetry, TelemetryMode>(settingsDataProvider.CurrentSettingsData);
		// Off clears both fields, Anonymized sets only the first and Personalized sets both. The
		// fields are assigned directly, so nothing is written back during construction.
		switch (Telemetry.ActiveValue)
		{
			case TelemetryMode.Off:
				_sendAnonymizedUsageData = false;
				_sendPersonalizedUsageData = false;
				break;
			case TelemetryMode.Anonymized:
				_sendAnonymizedUsageData = true;
				_sendPersonalizedUsageData = false;
				break;
			case TelemetryMode.Personalized:
				_sendAnonymizedUsageData = true;
				_sendPersonalizedUsageData = true;
				break;
		}
	}

	protected override void OnPropertyChanged(string propertyName)
	{
		base.OnPropertyChanged(propertyName);
		if (propertyName is nameof(SendAnonymizedUsageData) or nameof(SendPersonalizedUsageData))
		{
			// Turning anonymized data off also forces personalized data off. That nested set
			// re-enters this override, finds anonymized still off and stops, because the value no
			// longer changes.
			if (!SendAnonymizedUsageData)
			{
				Telemetry.ActiveValue = TelemetryMode.Off;
				SendPersonalizedUsageData = false;
			}
			else if (SendAnonymizedUsageData && !SendPersonalizedUsageData)
			{
				// Example: anonymized on with personalized off stores Anonymized, and both on
				// stores Personalized.
				Telemetry.ActiveValue = TelemetryMode.Anonymized;
			}
			else if (SendAnonymizedUsageData && SendPersonalizedUsageData)
				Telemetry.ActiveValue = TelemetryMode.Personalized;
			else
				throw new InvalidOperationException("Invalid telemetry mode combination");
		}
	}

	public string HeaderMessage { get; }

	public bool IsEulaAccepted
	{
		get => _isEulaAccepted;
		set => SetProperty(ref _isEulaAccepted, value);
	}

	public bool IsGcppAccepted
	{
		get => _isGcppAccepted;
		set => SetProperty(ref _isGcppAccepted, value);
	}

	public bool IsLicenseAccepted => _isEulaAccepted && _isGcppAccepted;

	public bool SendAnonymizedUsageData
	{
		get => _sendAnonymizedUsageData;
		set => SetProperty(ref _sendAnonymizedUsageData, value);
	}

	public bool SendPersonalizedUsageData
	{
		get => _sendPersonalizedUsageData;
		set => SetProperty(ref _sendPersonalizedUsageData, value);
	}
}
