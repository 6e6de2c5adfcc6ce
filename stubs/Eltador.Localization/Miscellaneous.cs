// Replacement for the maker's library Eltador.Localization: the English string resources "Miscellaneous".
using System.Resources;

namespace Eltador.Localization;

public static class Miscellaneous
{
    /// <summary>
    /// Culture is ignored and English properties answer; ResourceManager proper searches satellite
    /// resources per culture.
    /// </summary>
    public static ResourceManager ResourceManager { get; } = new StringResourceManager(typeof(Miscellaneous));

    public static string Feature_UnavailableInArtisticModes_HelpText => "{0} is not available in the artistic modes.";
    public static string Generic_CouldNotFindFile => "The file '{0}' could not be found.";
    public static string Generic_Create_Button => "Create";
    public static string Generic_Loading_Name => "Loading...";
    public static string Generic_NameAlreadyExists_Error => "This name already exists.";
    public static string Generic_NoName_Error => "Please enter a name.";
    public static string Generic_Save_Button => "Save";
    public static string Generic_UnknownItem_Name => "Unknown";
    public static string Generic_ValueNotInRange_Error => "The value must be between {0} and {1}.";
    public static string Untitled_Name => "Untitled";
}
