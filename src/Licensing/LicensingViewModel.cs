/*
 * Exposes the product's license expiry and trial status for display, plus a persisted
 * do-not-show-again choice. The license session is looked up once in the constructor and may be
 * null, in which case the license counts as expired and not a trial.
 */
using Eltador.License.Services;
using Eltador.Time;

namespace Eltador.ViewModels.Licensing;

public class LicensingViewModel : ObservableObject
{
    IDateTimeProvider _dateTimeProvider;
    IProjectSettings _projectSettings;

    public LicensingViewModel(
        IChaosSessionManager chaosSessionManager,
        IDateTimeProvider dateTimeProvider,
        IProjectSettings projectSettings)
    {
        _dateTimeProvider = dateTimeProvider;
        _projectSettings = projectSettings;

        // Looked up only once, so a license session obtained later is not seen by this instance.
        _currentLicenseInfo = GetLicenseSession(chaosSessionManager);
    }

    private static ILicenseSession? GetLicenseSession(IChaosSessionManager chaosSessionManager)
    {
        if (!chaosSessionManager.TryGetLicenseSession
            (ProductId.Eltador,
            out var currentSession))
        {
            return null;
        }
        else
        {
            return currentSession;
        }
    }

    private readonly ILicenseSession? _currentLicenseInfo;

    private double FractionalDaysRemaining
    {
        get
        {
            var min = 0.0;

            // A missing session, license or expiration date makes diff null, so days remaining
            // becomes 0.
            DateTime? expirationTime = _currentLicenseInfo?.License?.ExpirationDate;
            DateTime? currentTime = _dateTimeProvider.UtcNow;

            var diff = expirationTime - currentTime;

            var daysRemaining = diff?.TotalDays ?? 0;

            // Past expirations are clamped to 0 instead of going negative.
            var value = Math.Max(min, daysRemaining);
            return value;
        }
    }

    public bool LicenseExpired => DaysRemaining <= 0;

    /// <summary>
    /// Rounding up makes any part of a day count: 0.2 days shows as 1, and only exactly 0 counts as
    /// expired.
    /// </summary>
    public int DaysRemaining => (int)Math.Ceiling(FractionalDaysRemaining);

    public bool IsTrial => _currentLicenseInfo?.License?.Group == LicenseGroup.Trial;

    public bool DoNotShowAgain
    {
        // The flag is stored inverted in the project settings, and the setter saves them
        // immediately.
        get => !_projectSettings.ShowLicenseExpirationWindow;

        private set
        {
            _projectSettings.ShowLicenseExpirationWindow = !value;
            _projectSettings.Save();

            RaisePropertyChanged(nameof(DoNotShowAgain));
        }
    }
}
