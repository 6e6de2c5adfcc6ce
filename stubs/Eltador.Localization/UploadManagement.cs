// Replacement for the maker's library Eltador.Localization: the English string resources "UploadManagement".
using System.Resources;

namespace Eltador.Localization;

public static class UploadManagement
{
    /// <summary>
    /// Ignores culture; ResourceManager proper searches per-culture satellite resources.
    /// </summary>
    public static ResourceManager ResourceManager { get; } = new StringResourceManager(typeof(UploadManagement));

    public static string UnknownProject_Name => "Unknown project";
    public static string UploadType_Gallery => "Gallery";
    public static string UploadType_MonoPanorama => "Mono panorama";
    public static string UploadType_Standalone => "Web standalone";
    public static string UploadType_StereoPanorama => "Stereo panorama";
}
