// Replacement for the maker's library Eltador.Localization: the English string resources "Assets".
using System.Resources;

namespace Eltador.Localization;

public static class Assets
{
    /// <summary>
    /// Lookups ignore the culture argument and read this class's English properties by name, while
    /// ResourceManager proper searches satellite resources per culture.
    /// </summary>
    public static ResourceManager ResourceManager { get; } = new StringResourceManager(typeof(Assets));

    public static string Library_CustomAssets_UncategorizedCategory_Name => "Uncategorized";
    public static string Library_OfflineAssets_AssetProgress_Text => "Downloading assets: {0} of {1}";
    public static string Library_OfflineAssets_MetadataProgress_Text => "Downloading asset information...";
    public static string Placement_MultiAssetPlacementDeactivatePreviewProgress_Title => "Removing the placement preview...";
    public static string Placement_MultiAssetPlacement_AssetDownload_Title => "Downloading assets...";
    public static string Placement_MultiAssetPlacement_GenerateDistributionFailed_Title => "Asset distribution failed";
    public static string Placement_MultiAssetPlacement_GenerateDistributionFailed_Body => "The asset distribution could not be generated. Please try again.";
    public static string Placement_MultiAssetPlacement_PreviewFailed_Title => "Preview failed";
    public static string Placement_MultiAssetPlacement_PreviewFailed_Body => "The placement preview could not be shown. Please try again.";
}
