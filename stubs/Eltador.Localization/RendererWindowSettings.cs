// Replacement for the maker's library Eltador.Localization: the English string resources "RendererWindowSettings".
using System.Resources;

namespace Eltador.Localization;

public static class RendererWindowSettings
{
    public static ResourceManager ResourceManager { get; } = new StringResourceManager(typeof(RendererWindowSettings));

    public static string Devices_3DTV_Stereo_Name => "3D TV stereo";
}
