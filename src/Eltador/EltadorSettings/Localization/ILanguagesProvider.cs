using System.Collections.Generic;
using System.Globalization;

namespace Eltador.EltadorSettings.Localization;

/// <summary>
///     The interface of a class providing information about loaded languages.
/// </summary>
public interface ILanguagesProvider
{
    /// <summary>
    ///     Gets the supported languages.
    /// </summary>
    IReadOnlyCollection<CultureInfo> SupportedLanguages { get; }

    /// <summary>
    ///     Gets the active language.
    /// </summary>
    CultureInfo ActiveLanguage { get; }

    /// <summary>
    ///     Gets the application's default language.
    /// </summary>
    CultureInfo AssemblyDefaultLanguage { get; }

    /// <summary>
    ///     Sets the language of the GUI to the given language (if it is supported) and all further labels will be loaded with
    ///     the selected language.
    /// </summary>
    /// <param name="languageCode">The language code of the language to select.</param>
    void SetActiveLanguage(string languageCode);
}
