// Stand-in for the maker's licence service client (namespace Eltador.License.Dto): the licence data types. The licence stand-in never hands out a licence.
namespace Eltador.License.Dto;

public enum LicenseType
{
    Unknown,
    Fixed,
    Floating,
    Trial,
    ClientSide,
    ClientSideTrial,
    D2CSubscription,
    D2CMonthlySubscription,
}

[Flags]
public enum LicenseFlags
{
    None = 0,
    Promo = 1,
    Educational = 2,
}

public enum LicenseError
{
    NoError,
    NoLicense,
    InvalidLicenseKey,
    LicenseExpired,
    NoFreeSeats,
    ServerUnreachable,
    NotSupported,
}

public sealed class LicenseData
{
    public LicenseType Type { get; init; }
    public LicenseFlags Flags { get; init; }
    public DateTime? ExpirationDate { get; init; }
}

public sealed class LicenseStatus
{
    public bool OccupiesSeat { get; init; }
}
