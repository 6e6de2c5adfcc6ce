/*
 * Exercises the licence view models against the host's IEltadorLicense and settings.
 * LicenseViewModel seats come from one helper that varies only type, flags and seat state. Other
 * tests cover the acceptance marker file written per product version, the dialog that needs both
 * agreements and stores the usage-data choice, and the expiry notice shown when no licence session
 * runs.
 */
using Eltador.BasicTypes;
using Eltador.EltadorSettings;
using Eltador.License;
using Eltador.License.Dto;
using Eltador.ViewModels.License;
using Eltador.ViewModels.Licensing;
using Xunit;
using Setting = Eltador.EltadorSettings.Setting;

namespace Eltador.ViewModels.Tests.Views;

/// <summary>Licence seats, EULA/privacy acceptance and the expiry notice; the licence stand-in refuses.</summary>
public class LicenceTests : IDisposable
{
    private readonly ViewsHost _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// Every seat shares key "K-1", local-user storage and the name "Fixed 1"; only the type, flags
    /// and OccupiesSeat differ.
    /// </summary>
    private LicenseViewModel Seat(LicenseType type, LicenseFlags flags = default, bool occupiesSeat = false) =>
        new(_host.Resolve<IEltadorLicense>(), new LicenseInfo
        {
            LicenseKey = "K-1",
            LicenseData = new LicenseData { Type = type, Flags = flags },
            LicenseStatus = new LicenseStatus { OccupiesSeat = occupiesSeat },
            LicenseKeyStorageLocation = LicenseKeyStorageLocation.LocalUser,
        }, "Fixed 1", false);

    [Fact]
    public async Task ActivatingAFixedSeatIsRefusedByTheLicenceService()
    {
        var seat = Seat(LicenseType.Fixed);
        Assert.True(seat.CanActivate);
        Assert.False(seat.CanDeactivate);

        // The refusal arrives as LicenseErrorException carrying NoLicense, and the seat stays
        // inactive.
        var error = await Assert.ThrowsAsync<LicenseErrorException>(seat.ActivateAsync);

        Assert.Equal(LicenseError.NoLicense, error.Error);
        Assert.False(seat.IsActive);
    }

    [Fact]
    public async Task OnlyFixedNonPromoSeatsCanBeActivated()
    {
        var floating = Seat(LicenseType.Floating);
        var promo = Seat(LicenseType.Fixed, LicenseFlags.Promo);

        // A floating seat cannot be activated at all. A promo seat already counts as active but
        // can be neither activated nor deactivated.
        await Assert.ThrowsAsync<InvalidOperationException>(floating.ActivateAsync);
        Assert.False(floating.CanActivate);
        Assert.True(promo.IsActive);
        Assert.False(promo.CanActivate);
        await Assert.ThrowsAsync<InvalidOperationException>(promo.DeactivateAsync);
    }

    [Fact]
    public async Task RemovingAKeyTheServiceRefusesKeepsTheErrorForTheUser()
    {
        var seat = Seat(LicenseType.Fixed);
        Assert.True(seat.CanRemove);
        // A client-side seat offers no removal.
        Assert.False(Seat(LicenseType.ClientSide).CanRemove);

        // The service's refusal reaches the caller as InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(seat.RemoveAsync);
    }

    [Fact]
    public void AcceptingTheAgreementsWritesAMarkerForThisVersionAndDeclineDeletesIt()
    {
        var provider = _host.Resolve<ILicenseAcceptanceProvider>();
        var version = _host.Resolve<IVersionReader>().ProductVersion;
        // Major is written as it is, Minor and Build with two digits each: version 3.1.2 gives
        // ".agreementsAccepted30102".
        var marker = Path.Combine(_host.Resolve<IApplicationDirectories>().ChaosUserData,
            $".agreementsAccepted{version.Major}{version.Minor:D2}{version.Build:D2}");
        Assert.False(provider.IsLicenseAccepted);

        provider.IsLicenseAccepted = true;
        Assert.True(provider.IsLicenseAccepted);
        Assert.Equal("This file indicates that the Chaos EULA and Global Consumer Privacy Policy are accepted.", File.ReadAllText(marker));

        // Setting false deletes the marker, and acceptance then reads false again.
        provider.IsLicenseAccepted = false;
        Assert.False(File.Exists(marker));
        Assert.False(provider.IsLicenseAccepted);
    }

    [Fact]
    public void BothAgreementsAreNeededAndTheUsageChoiceIsStored()
    {
        var dialog = _host.Resolve<LicenseAcceptanceViewModel>();
        var settings = _host.Resolve<ISettingsDataProvider>().CurrentSettingsData;

        dialog.IsEulaAccepted = true;
        // The EULA alone is not enough; both flags are needed.
        Assert.False(dialog.IsLicenseAccepted);
        dialog.IsGcppAccepted = true;
        Assert.True(dialog.IsLicenseAccepted);

        dialog.SendAnonymizedUsageData = true;
        dialog.SendPersonalizedUsageData = true;
        Assert.Equal(TelemetryMode.Personalized, settings.GetValue<Setting.Telemetry, TelemetryMode>());
        // Turning anonymized data off also turns personalized data off, and the stored mode
        // becomes Off.
        dialog.SendAnonymizedUsageData = false;
        Assert.False(dialog.SendPersonalizedUsageData);
        Assert.Equal(TelemetryMode.Off, settings.GetValue<Setting.Telemetry, TelemetryMode>());
    }

    [Fact]
    public void WithoutALicenceSessionTheNoticeShowsAnExpiredLicence()
    {
        var notice = _host.Resolve<LicensingViewModel>();

        Assert.Equal(0, notice.DaysRemaining);
        Assert.True(notice.LicenseExpired);
        Assert.False(notice.IsTrial);
    }
}
