// Replacement for the maker's library Eltador.Localization: the English string resources "GeneralSettings".
using System.Resources;

namespace Eltador.Localization;

public static class GeneralSettings
{
    /// <summary>
    /// Ignores culture; ResourceManager proper searches per-culture satellite resources.
    /// </summary>
    public static ResourceManager ResourceManager { get; } = new StringResourceManager(typeof(GeneralSettings));

    public static string Hotkey_Inactive_Name => "{0} (inactive)";
    public static string Hotkey_KeyPrompt_Name => "Press a key...";
    public static string Hotkey_Unbound_Name => "Not set";
    public static string PreferencesSettings_Title => "Preferences";
    public static string Rendering_Title => "Rendering";
}
