// Replacement for the maker's library Eltador.Localization.Dto: a value with translations per language.
using System.Globalization;
using Newtonsoft.Json;

namespace Eltador.Localization.Dto;

public class Localized<T>
{
    public Localized()
    {
    }

    public Localized(IDictionary<string, T> translations)
    {
        foreach (var (language, value) in translations)
        {
            Translations[language] = value;
        }
    }

    /// <summary>Translations keyed by language name ("en", "de", "en-US", ...).</summary>
    [JsonProperty("translations")]
    public Dictionary<string, T> Translations { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public void SetTranslation(CultureInfo language, T value) => Translations[language.Name] = value;

    public bool TryGetTranslation(CultureInfo language, out T value)
    {
        // Exact culture first ("de-AT"), then its neutral parent ("de").
        for (var culture = language; !string.IsNullOrEmpty(culture.Name); culture = culture.Parent)
        {
            if (Translations.TryGetValue(culture.Name, out value!))
            {
                return true;
            }
        }

        value = default!;
        return false;
    }

    /// <summary>The translation for <paramref name="language"/>, else for <paramref name="fallbackLanguage"/>, else any translation.</summary>
    public T GetTranslation(CultureInfo language, CultureInfo fallbackLanguage)
    {
        if (TryGetTranslation(language, out var value) || TryGetTranslation(fallbackLanguage, out value))
        {
            return value;
        }

        return Translations.Values.FirstOrDefault()!;
    }
}

public class LocalizedString : Localized<string>
{
    public LocalizedString()
    {
    }

    public LocalizedString(IDictionary<string, string> translations) : base(translations)
    {
    }

    /// <summary>The English text ("en" or any English culture), or empty if there is none.</summary>
    [JsonIgnore]
    public string EnglishText =>
        TryGetTranslation(CultureInfo.GetCultureInfo("en"), out var text)
            ? text
            : Translations.FirstOrDefault(t => t.Key.StartsWith("en", StringComparison.OrdinalIgnoreCase)).Value ?? string.Empty;

    public static LocalizedString Create(CultureInfo language, string text)
    {
        var result = new LocalizedString();
        result.SetTranslation(language, text);
        return result;
    }

    public override string ToString() => EnglishText is { Length: > 0 } english ? english : Translations.Values.FirstOrDefault() ?? string.Empty;
}
