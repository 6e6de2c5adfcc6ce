// Replacement for the maker's library Eltador.Localization: the current UI language.
using System.Globalization;

namespace Eltador.Localization;

public static class LanguageManager
{
    private static CultureInfo _currentLanguage = CultureInfo.GetCultureInfo("en");

    public static CultureInfo CurrentLanguage => _currentLanguage;

    public static event EventHandler? LanguageChanged;

    /// <summary>Sets the UI language and the current UI culture of the process.</summary>
    public static void SetLanguage(CultureInfo cultureInfo)
    {
        ArgumentNullException.ThrowIfNull(cultureInfo);
        if (Equals(_currentLanguage, cultureInfo))
        {
            return;
        }

        _currentLanguage = cultureInfo;
        CultureInfo.DefaultThreadCurrentUICulture = cultureInfo;
        CultureInfo.CurrentUICulture = cultureInfo;
        LanguageChanged?.Invoke(null, EventArgs.Empty);
    }
}
