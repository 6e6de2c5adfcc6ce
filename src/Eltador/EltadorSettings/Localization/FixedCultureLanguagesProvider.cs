/*
 * Pins the application to a single culture. The culture given at construction becomes the only
 * supported language, the active language and the assembly default, and it is passed to
 * LanguageManager at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Eltador.Localization;

namespace Eltador.EltadorSettings.Localization
{
    public class FixedCultureLanguagesProvider : ILanguagesProvider
    {
        public IReadOnlyCollection<CultureInfo> SupportedLanguages { get; }
        public CultureInfo ActiveLanguage { get; }
        public CultureInfo AssemblyDefaultLanguage { get; }

        public void SetActiveLanguage(string languageCode)
        {
            // The language is fixed for the lifetime of this object, so any request to switch it
            // is rejected.
            throw new NotSupportedException();
        }

        public FixedCultureLanguagesProvider(string languageCode) 
            : this(new CultureInfo(languageCode))
        {
        }

        public FixedCultureLanguagesProvider(CultureInfo cultureInfo)
        {
            SupportedLanguages = new List<CultureInfo> {cultureInfo};
            ActiveLanguage = cultureInfo;
            AssemblyDefaultLanguage = cultureInfo;
            LanguageManager.SetLanguage(cultureInfo);
        }
    }
}
