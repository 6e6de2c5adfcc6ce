// Replacement for the maker's library Eltador.Localization: the English string resources "Rhino".
using System.Resources;

namespace Eltador.Localization;

public static class Rhino
{
    public static ResourceManager ResourceManager { get; } = new StringResourceManager(typeof(Rhino));

    public static string FirstSteps_AddToWorkspace_Title => "Add Eltador to your workspace";
    public static string FirstSteps_AddToWorkspace_Body => "Open the Eltador toolbar in Rhino to start, stop and control the renderer.";
}
