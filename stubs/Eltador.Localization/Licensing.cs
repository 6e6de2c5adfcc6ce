// Replacement for the maker's library Eltador.Localization: the English string resources "Licensing".
using System.Resources;

namespace Eltador.Localization;

public static class Licensing
{
    /// <summary>
    /// Any culture passed is ignored and the English properties answer; ResourceManager proper
    /// searches satellite resources per culture.
    /// </summary>
    public static ResourceManager ResourceManager { get; } = new StringResourceManager(typeof(Licensing));

    public static string LicenseStatus_FixedType_Name => "Fixed license";
    public static string LicenseStatus_FloatingType_Name => "Floating license";
    public static string LicenseStatus_OfflineType_Name => "Offline license";
    public static string LicenseStatus_TrialType_Name => "Trial license";
    public static string Licensing_Deactivate_Error_Body => "The license could not be deactivated: {0}";
    public static string Licensing_Remove_Error_Body => "The license could not be removed.";
    public static string PromoCode_AlreadyRedeemed_HelpText => "This promo code has already been redeemed.";
    public static string PromoCode_GenericError_HelpText => "The promo code could not be redeemed. Please try again later.";
    public static string PromoCode_InvalidCode_HelpText => "This promo code is not valid.";
    public static string LicenseAcceptance_Header => "Please read and accept the license agreement of Eltador {0}.";
}
