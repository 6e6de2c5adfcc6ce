// Replacement for the maker's library Eltador.Localization: the English string resources "Help".
using System.Resources;

namespace Eltador.Localization;

public static class Help
{
    /// <summary>
    /// Ignores culture; ResourceManager proper searches per-culture satellite resources.
    /// </summary>
    public static ResourceManager ResourceManager { get; } = new StringResourceManager(typeof(Help));

    public static string FirstSteps_Welcome_Text => "Welcome to Eltador {0}";
    public static string Modes_ViewManagement_Limitations_Text => "Some view properties cannot be synchronized with {0}.";
    public static string Modes_ViewManagement_SunPosition_Text => "The sun position of a view is stored in Eltador and is not changed in {0}.";
}
