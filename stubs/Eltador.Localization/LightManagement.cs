// Replacement for the maker's library Eltador.Localization: the English string resources "LightManagement".
using System.Resources;

namespace Eltador.Localization;

public static class LightManagement
{
    /// <summary>
    /// Any culture passed is ignored here; ResourceManager proper searches satellite resources for
    /// the requested culture.
    /// </summary>
    public static ResourceManager ResourceManager { get; } = new StringResourceManager(typeof(LightManagement));

    public static string ImportProgress_Body => "Importing lights from {0}...";
    public static string ImportProgress_Title => "Importing lights";
    public static string LightPreset_Name => "Light preset";
    public static string LightProperty_BeamAngle => "Beam angle";
    public static string LightProperty_Color => "Color";
    public static string LightProperty_Intensity => "Intensity";
    public static string LightProperty_Length => "Length";
    public static string LightProperty_LightSourceRadius => "Light source radius";
    public static string LightProperty_Name => "Name";
    public static string LightProperty_Visibility_Editor => "Visible";
    public static string LightProperty_VisibleInReflections => "Visible in reflections";
    public static string LightProperty_Width => "Width";
}
