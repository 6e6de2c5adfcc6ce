// Replacement for the maker's library Eltador.Localization: the English string resources "Authentication".
using System.Resources;

namespace Eltador.Localization;

public static class Authentication
{
    public static ResourceManager ResourceManager { get; } = new StringResourceManager(typeof(Authentication));

    public static string LoggedInAs_Text => "Logged in as";
}
