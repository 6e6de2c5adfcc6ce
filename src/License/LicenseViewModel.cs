/*
 * Wraps one license's info for display and runs activate, deactivate and remove calls on the
 * license manager. The Can* flags derive from license type, the promo flag, seat occupancy and
 * where the key is stored. IsActive is computed at construction and again whenever the manager's
 * selected license has this license's key, and each change of IsActive raises notifications for
 * CanActivate and CanDeactivate. Operations check their preconditions and throw
 * InvalidOperationException before calling the manager; an activation failure comes back as a
 * LicenseError and is thrown as LicenseErrorException, while deactivate and remove failures get a
 * user-facing message and are rethrown.
 */
using System.ComponentModel;
using Eltador.License;
using Eltador.License.Dto;
using Eltador.Localization;

namespace Eltador.ViewModels.License;

using Licensing = Eltador.Localization.Licensing;

public class LicenseViewModel : ObservableObject
{
    private readonly IEltadorLicense _licenseManager;

    private LicenseInfo _licenseInfo;

    public LicenseInfo LicenseInfo
    {
        get => _licenseInfo;
        private set => SetProperty(ref _licenseInfo, value);
    }

    public string Name { get; }

    public bool IsFixedSeat => LicenseInfo.LicenseData.Type == LicenseType.Fixed;

    public bool IsClientSide => LicenseInfo.LicenseData.Type
        is LicenseType.ClientSide or LicenseType.ClientSideTrial;

    private bool _isActive;

    public bool IsActive
    {
        get => _isActive;
        private set
        {
            if (SetProperty(ref _isActive, value))
            {
                RaisePropertyChanged(nameof(CanActivate));
                RaisePropertyChanged(nameof(CanDeactivate));
            }
        }
    }

    public bool IsSuppressed { get; }

    public bool IsEducational { get; }

    /// <summary>
    /// Read once from the license flags in the constructor.
    /// </summary>
    private bool IsPromo { get; }

    private bool IsLocalUserKey => LicenseInfo.LicenseKeyStorageLocation == LicenseKeyStorageLocation.LocalUser;

    /// <summary>
    /// Example: a fixed, non-promo license whose seat is not occupied gives true; a fixed promo
    /// license is always active and excluded anyway.
    /// </summary>
    public bool CanActivate => IsFixedSeat && !IsPromo && !IsActive;

    public bool CanDeactivate => IsFixedSeat && !IsPromo && IsActive && IsLocalUserKey;

    /// <summary>
    /// Client-side licenses are excluded even when their key is stored for the local user.
    /// </summary>
    public bool CanRemove => IsLocalUserKey && !IsClientSide;

    public LicenseViewModel(IEltadorLicense licenseManager, LicenseInfo licenseInfo, string name, bool isSuppressed)
    {
        _licenseManager = licenseManager;
        LicenseInfo = licenseInfo;
        Name = name;
        IsSuppressed = isSuppressed;
        IsPromo = licenseInfo.LicenseData.Flags.HasFlag(LicenseFlags.Promo);
        IsEducational = licenseInfo.LicenseData.Flags.HasFlag(LicenseFlags.Educational);
        // Must run after IsPromo is set, since UpdateIsActive reads it for fixed licenses.
        UpdateIsActive();
        // The handler is built from this instance and a delegate that detaches it from
        // SelectedLicenseChanged.
        _licenseManager.SelectedLicenseChanged += WeakEventHandler.Build<EventArgs>(OnSelectedLicenseChanged, this, h => _licenseManager.SelectedLicenseChanged -= h);
    }

    private void UpdateIsActive()
    {
        if (IsFixedSeat)
        {
            // Fixed promo licenses count as active whatever the seat status says.
            IsActive = IsPromo || LicenseInfo.LicenseStatus.OccupiesSeat;
            return;
        }

        IsActive = LicenseInfo.LicenseStatus.OccupiesSeat;
    }

    private void OnSelectedLicenseChanged(object? sender, EventArgs e)
    {
        // The event is shared by all license view models; only the one with the matching key takes
        // the new info.
        if (_licenseManager.SelectedLicense.LicenseKey != LicenseInfo.LicenseKey)
        {
            return;
        }

        // Later operations and flags then use the refreshed info.
        LicenseInfo = _licenseManager.SelectedLicense;
        UpdateIsActive();
    }

    /// <summary>
    /// Assumes this is a fixed seat floating license with unoccupied seats.
    /// </summary>
    public async Task ActivateAsync()
    {
        // Throws before any manager call for non-fixed or promo licenses.
        ValidateActivationOperation();

        LicenseError error = await _licenseManager.ActivateAsync(LicenseInfo);
        // Any result other than NoError is turned into an exception rather than returned.
        if (error != LicenseError.NoError)
        {
            throw new LicenseErrorException(error);
        }
    }

    /// <summary>
    /// Assumes this is a fixed seat floating license with an occupied seat.
    /// </summary>
    public async Task DeactivateAsync()
    {
        ValidateActivationOperation();
        if (!IsLocalUserKey)
        {
            throw new InvalidOperationException("Only local user keys can be deactivated.");
        }

        try
        {
            await _licenseManager.DeactivateAsync(LicenseInfo);
        }
        catch (Exception ex)
        {
            // The user message embeds the original exception's message; throw; keeps the original
            // stack trace.
            ex.SetUserFriendlyMessage(string.Format(Licensing.Licensing_Deactivate_Error_Body, ex.Message));
            throw;
        }
    }

    private void ValidateActivationOperation()
    {
        if (!IsFixedSeat)
        {
            throw new InvalidOperationException("Only fixed seat licenses can be manually activated or deactivated.");
        }

        if (IsPromo)
        {
            throw new InvalidOperationException("Promo licenses cannot be activated or deactivated.");
        }
    }

    /// <summary>
    /// Assumes this is a local user key.
    /// </summary>
    public async Task RemoveAsync()
    {
        if (!IsLocalUserKey)
        {
            throw new InvalidOperationException("Only local user keys can be removed.");
        }

        try
        {
            await _licenseManager.RemoveAsync(LicenseInfo);
        }
        catch (Exception ex)
        {
            ex.SetUserFriendlyMessage(Licensing.Licensing_Remove_Error_Body);
            throw;
        }
    }

    /// <summary>
    /// Both client-side types share the offline name, Unknown shows the enum name, and any other
    /// value throws NotImplementedException.
    /// </summary>
    public static string LicenseTypeDisplayString(LicenseType licenseType) => licenseType switch
    {
        LicenseType.Fixed => Licensing.LicenseStatus_FixedType_Name,
        LicenseType.Floating => Licensing.LicenseStatus_FloatingType_Name,
        LicenseType.Trial => Licensing.LicenseStatus_TrialType_Name,
        LicenseType.ClientSide or LicenseType.ClientSideTrial => Licensing.LicenseStatus_OfflineType_Name,
        LicenseType.Unknown => LicenseType.Unknown.ToString(),
        _ => throw new NotImplementedException()
    };
}

public enum LicenseDetails
{
    Company,
    Name,
    Email,
    Type,
    ValidUntil,
    UsedSeats,
    Fingerprint,
}
