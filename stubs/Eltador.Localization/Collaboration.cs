// Replacement for the maker's library Eltador.Localization: the English string resources "Collaboration".
using System.Resources;

namespace Eltador.Localization;

public static class Collaboration
{
    /// <summary>
    /// Any culture passed is ignored and this class's English properties answer; ResourceManager
    /// proper searches satellite resources per culture.
    /// </summary>
    public static ResourceManager ResourceManager { get; } = new StringResourceManager(typeof(Collaboration));

    public static string IssueList_Shared_ExternalIssueSource_DisabledHelpText => "Shared issues are disabled while an external issue source is in use.";
    public static string Issue_ExceedingCharacters_Error => "The text exceeds the maximum number of characters.";
    public static string Issue_Export_NoIssues_Body => "There are no issues to export.";
    public static string Issue_StateDone_Name => "Done";
    public static string Issue_StateNew_Name => "New";
    public static string Issue_StateOpen_Name => "Open";
    public static string Issue_StateRemoved_Name => "Removed";
    public static string Issue_StateUnknown_Name => "Unknown";
    public static string Issues_SaveError_DocumentClosed_Body => "The issues could not be saved because the document '{0}' was closed.";
    public static string Settings_LoadError_Body => "The collaboration settings of the document '{0}' could not be loaded.";
    public static string Settings_Username_Error => "Please enter a user name.";
}
