/*
 * Exercises the licensing view models and the acceptance provider over a fresh host with no
 * licence session: the expiry state, the refusal of activation, the acceptance marker on disk and
 * how the usage-data choices map to the telemetry setting.
 */
using Eltador.BasicTypes;
using Eltador.EltadorSettings;
using Eltador.License;
using Eltador.License.Dto;
using Eltador.ViewModels.License;
using Eltador.ViewModels.Licensing;
using Xunit;

namespace Eltador.ViewModels.Tests.AssetLibrary;

public sealed class LicensingTests : IDisposable
{
    private readonly AssetLibraryHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public void WithoutALicenceSessionTheLicenceCountsAsExpired()
    {
        var licensing = _host.Resolve<LicensingViewModel>();

        Assert.True(licensing.LicenseExpired);
        Assert.Equal(0, licensing.DaysRemaining);
        Assert.False(licensing.IsTrial);
    }

    [Fact]
    public async Task ActivatingAFixedSeatLicenceIsRefused()
    {
        var license = _host.Resolve<IEltadorLicense>();
        var fixedSeat = new LicenseViewModel(license, new LicenseInfo
        {
            LicenseKey = "K",
            LicenseData = new LicenseData { Type = LicenseType.Fixed },
            LicenseKeyStorageLocation = LicenseKeyStorageLocation.LocalUser,
        }, "Fixed 1", false);

        // CanActivate is true, yet activation is expected to fail with NoLicense and leave the
        // seat inactive.
        Assert.True(fixedSeat.CanActivate);
        var error = await Assert.ThrowsAsync<LicenseErrorException>(fixedSeat.ActivateAsync);
        Assert.Equal(LicenseError.NoLicense, error.Error);
        Assert.False(fixedSeat.IsActive);
        // Activating the licence that is already selected is rejected as an invalid operation, not
        // as a licence error.
        await Assert.ThrowsAsync<InvalidOperationException>(new LicenseViewModel(license, license.SelectedLicense, "Selected", false).ActivateAsync);
    }

    [Fact]
    public void AcceptingTheLicenceLeavesAMarkerThatReadsBack()
    {
        var acceptance = _host.Resolve<ILicenseAcceptanceProvider>();
        Assert.False(acceptance.IsLicenseAccepted);

        acceptance.IsLicenseAccepted = true;

        // A freshly resolved provider reads true again because the state is kept on disk: one
        // marker file under the user data folder, whose name starts with .agreementsAccepted and
        // which mentions the EULA.
        Assert.True(_host.Resolve<ILicenseAcceptanceProvider>().IsLicenseAccepted);
        var marker = Assert.Single(Directory.GetFiles(_host.Resolve<Eltador.IApplicationDirectories>().ChaosUserData, ".agreementsAccepted*"));
        Assert.Contains("EULA", File.ReadAllText(marker));
        acceptance.IsLicenseAccepted = false;
        Assert.False(acceptance.IsLicenseAccepted);
    }

    [Fact]
    public void TheUsageDataChoicesSetTheTelemetryMode()
    {
        var dialog = _host.Resolve<LicenseAcceptanceViewModel>();
        var settings = _host.Resolve<ISettingsDataProvider>().CurrentSettingsData;
        TelemetryMode Mode() => settings.GetValue<Eltador.EltadorSettings.Setting.Telemetry, TelemetryMode>();

        dialog.SendAnonymizedUsageData = true;
        dialog.SendPersonalizedUsageData = true;
        Assert.Equal(TelemetryMode.Personalized, Mode());

        // Turning off anonymized data is expected to switch telemetry fully off and clear the
        // personalized choice too, while the dialog's own acceptance stays false.
        dialog.SendAnonymizedUsageData = false;

        Assert.Equal(TelemetryMode.Off, Mode());
        Assert.False(dialog.SendPersonalizedUsageData);
        Assert.False(dialog.IsLicenseAccepted);
    }
}
