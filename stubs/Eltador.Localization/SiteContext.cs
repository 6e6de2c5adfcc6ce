// Replacement for the maker's library Eltador.Localization: the English string resources "SiteContext".
using System.Resources;

namespace Eltador.Localization;

public static class SiteContext
{
    /// <summary>
    /// Lookups ignore the culture argument and read this class's English properties by name;
    /// ResourceManager proper searches satellite resources per culture.
    /// </summary>
    public static ResourceManager ResourceManager { get; } = new StringResourceManager(typeof(SiteContext));

    public static string Import_Search_NoResult_HintText => "No results found.";
    public static string SiteContextData_AreaTooLarge_Body => "The selected area is too large. Please select a smaller area.";
    public static string SiteContextData_GenericArchaeologicalSite_Name => "Archaeological site {0}";
    public static string SiteContextData_GenericBuilding_Name => "Building {0}";
    public static string SiteContextData_GenericFountain_Name => "Fountain {0}";
    public static string SiteContextData_GenericMemorial_Name => "Memorial {0}";
    public static string SiteContextData_GenericMonument_Name => "Monument {0}";
    public static string SiteContextData_GenericRuin_Name => "Ruin {0}";
    public static string SiteContextData_GenericStatue_Name => "Statue {0}";
    public static string SiteContextData_NoData_Body => "No site data is available for the selected area.";
    public static string SiteContextData_OutOfBounds_Body => "The selected area lies outside the supported region.";
    public static string SiteContextData_Topography_Name => "Topography";
}
